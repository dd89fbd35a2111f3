using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for an email address
    /// </summary>
    public class EmailAddressModel
    {
        /// <summary>
        /// Must be present and a well-formed address.
        /// </summary>
        [Display(Name = "Current email address")]
        [Required]
        [EmailAddress]
        public string Email { get; set; }
    }
}
