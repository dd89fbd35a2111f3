/*
 * Input for creating a user. Email is optional, but when it is given it must look like an address.
 */
using System.ComponentModel.DataAnnotations;

namespace RadZen.Identity.Core.Models;

public class CreateUserModel
{
    [Required]
    public string UserName { get; set; }

    [EmailAddress]
    public string Email { get; set; }

    [Required]
    [DataType(DataType.Password)]
    public string Password { get; set; }
}
