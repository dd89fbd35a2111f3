/*
 * Input after an external sign-in: a required e-mail address, the return URL and the provider's
 * display name.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models;

public class ExternalLoginModel
{
    [Required]
    [EmailAddress]
    public string Email { get; set; }

    public string ReturnUrl { get; set; }

    public string ProviderDisplayName { get; set; }
}
