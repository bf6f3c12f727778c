using System.Collections.Generic;

namespace obviLor.Models
{
    public class ChangePasswordBindingModel
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class RegisterBindingModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public class ForgotPasswordBindingModel
    {
        public string Email { get; set; }
    }

    public class ResetPasswordBindingModel
    {
        public string Email { get; set; }
        public string Code { get; set; }
        public string Password { get; set; }
    }

    public class UserDetailsModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Username { get; set; }
    }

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

    public class CreateUserBindingModel : UserBindingModel
    {
    }
}
