/*
 * Request body for registering an account by email and password.
 */
namespace obviLor.Models
{
    public class RegisterBindingModel
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }
}
