/*
 * Registration input. E-mail and password are required, and ExternalLogins starts as an empty list
 * so a page can enumerate it without checking for null.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authentication;

namespace RadZen.Identity.Core.Models;

public class RegisterModel
{
    [Required]
    [EmailAddress]
    public string Email { get; set; }

    [Required]
    [DataType(DataType.Password)]
    public string Password { get; set; }

    public string ReturnUrl { get; set; }

    public List<AuthenticationScheme> ExternalLogins { get; set; } = new();
}
