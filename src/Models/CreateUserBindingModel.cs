/*
 * Request body for a new user; it takes every field from UserBindingModel and adds none.
 */
namespace obviLor.Models
{
    public class CreateUserBindingModel : UserBindingModel
    {
    }
}
