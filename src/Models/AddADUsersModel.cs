/*
 * Data shape with an array of user id strings and one IsAdmin flag.
 */
using System.Web;

namespace obviLor.Models
{
    public class AddADUsersModel
    {
        public string[] UserIds { get; set; }
        public bool IsAdmin { get; set; }
    }
}
