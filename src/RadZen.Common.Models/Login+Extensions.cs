/*
 * Holds the user ID and password a login form submits; validation rejects either one when it is
 * missing or empty.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Models
{
    // Model class for Login form
    public class LoginModel
    {
        [Required(ErrorMessage = "Your User ID is required.")]
        public string UserID { get; set; }

        [Required(ErrorMessage = "Your password is required.")]
        public string Password { get; set; }
    }
}
