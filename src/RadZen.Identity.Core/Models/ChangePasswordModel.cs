/*
 * Change-password form input. Both fields are required and are shown as password inputs with the
 * given labels.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models;

public class ChangePasswordModel
{
    [Required]
    [DataType(DataType.Password)]
    [Display(Name = "Current password")]
    public string OldPassword { get; set; }

    [Required]
    [DataType(DataType.Password)]
    [Display(Name = "New password")]
    public string NewPassword { get; set; }
}
