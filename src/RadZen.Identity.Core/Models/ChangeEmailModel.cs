/*
 * Carries the current and new email addresses for an email change form: only the new address is
 * required, and both are checked for email format when present.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for changing email
    /// </summary>
    public class ChangeEmailModel
    {
        [Display(Name = "Current email address")]
        [EmailAddress]
        public string Email { get; set; }

        public bool IsEmailConfirmed { get; set; }

        [Display(Name = "New email address")]
        [Required]
        [EmailAddress]
        public string NewEmail { get; set; }
    }
}
