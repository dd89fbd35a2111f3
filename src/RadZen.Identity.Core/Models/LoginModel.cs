/*
 * Login form input plus page data. Username and Password are required, ExternalProviders is empty
 * unless set, and RegistrationEnabled decides whether registration is offered.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authentication;

namespace RadZen.Identity.Core.Models;

public class LoginModel
{
    [Required]
    public string Username { get; set; }

    [Required]
    [DataType(DataType.Password)]
    public string Password { get; set; }

    [Display(Name = "Remember me?")]
    public bool RememberMe { get; set; }

    public string ReturnUrl { get; set; }

    public IEnumerable<AuthenticationScheme> ExternalProviders { get; set; } = Enumerable.Empty<AuthenticationScheme>();

    public bool RegistrationEnabled { get; set; }
}
