/*
 * An account as sent back: id, login, email, names, whether it is active and its role names, with
 * no password field.
 */
using System.Collections.Generic;

namespace obviLor.Models
{
    public class UserReturnModel
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool Active { get; set; }
        public IList<string> Roles { get; set; }
    }
}
