/*
 * Carries a required recovery code entered as text and a return URL that has no validation
 * attributes.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// View model for recovery code.
    /// </summary>
    public class RecoveryCodeModel
    {
        [Required]
        [DataType(DataType.Text)]
        [Display(Name = "Recovery Code")]
        public string RecoveryCode { get; set; }

        public string ReturnUrl { get; set; }
    }
}
