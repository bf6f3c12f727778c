/*
 * Request body with an account's id, login, email, password, names and role names;
 * CreateUserBindingModel reuses all of it unchanged.
 */
using System.Collections.Generic;

namespace obviLor.Models
{
    public class UserBindingModel
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public IEnumerable<string> Roles { get; set; }
    }
}
