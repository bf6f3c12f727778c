/*
 * Request body for a password change: the current password and the new one.
 */
namespace obviLor.Models
{
    public class ChangePasswordBindingModel
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
