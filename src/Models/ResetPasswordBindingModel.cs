/*
 * Request body for resetting a password: email, reset code and new password.
 */
namespace obviLor.Models
{
    public class ResetPasswordBindingModel
    {
        public string Email { get; set; }
        public string Code { get; set; }
        public string Password { get; set; }
    }
}
