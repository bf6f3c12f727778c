/*
 * An account's names, email and user name, without id, password or roles.
 */
namespace obviLor.Models
{
    public class UserDetailsModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
    }
}
