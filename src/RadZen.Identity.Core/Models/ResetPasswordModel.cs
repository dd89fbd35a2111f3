/*
 * Form data for resetting a password: the reset code, the account email and the new password, all
 * required.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models;

public class ResetPasswordModel
{
    [Required]
    public string Code { get; set; }

    [Required]
    [EmailAddress]
    public string Email { get; set; }

    [Required]
    [DataType(DataType.Password)]
    public string Password { get; set; }
}
