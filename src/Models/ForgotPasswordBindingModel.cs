/*
 * Request body naming the email of an account whose password was forgotten.
 */
namespace obviLor.Models
{
    public class ForgotPasswordBindingModel
    {
        public string Email { get; set; }
    }
}
