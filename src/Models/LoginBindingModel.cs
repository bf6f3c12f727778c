/*
 * Request body for signing in with a user name and password.
 */
namespace obviLor.Models
{
    public class LoginBindingModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
