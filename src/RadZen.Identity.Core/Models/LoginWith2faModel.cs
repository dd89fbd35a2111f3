/*
 * Input for the second login step: the required authenticator code, the carried-over RememberMe
 * and ReturnUrl, and whether to remember this machine.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models;

public class LoginWith2faModel
{
    [Required]
    [Display(Name = "Authenticator code")]
    public string TwoFactorCode { get; set; }

    public bool RememberMe { get; set; }

    [Display(Name = "Remember this machine")]
    public bool RememberMachine { get; set; }

    public string ReturnUrl { get; set; }
}
