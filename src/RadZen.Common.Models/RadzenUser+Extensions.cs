using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.Models
{
    public class RadzenUserModel
    {
        /// <summary>
        /// Must be 3 to 80 characters; an empty string already fails Required.
        /// </summary>
        [Required(ErrorMessage = "User ID is required.")]
        [MinLength(3, ErrorMessage = "User ID must be at least 3 characters long.")]
        [MaxLength(80, ErrorMessage = "User ID cannot be longer than 80 characters.")]
        public string UserID { get; set; }

        [Required(ErrorMessage = "Full name is required.")]
        [MaxLength(200, ErrorMessage = "Full name cannot be longer than 200 characters.")]
        public string FullName { get; set; }

        /// <summary>
        /// Email is optional; EmailAddress accepts null, so only a supplied value is
        /// format-checked.
        /// </summary>
        [EmailAddress]
        [MaxLength(200, ErrorMessage = "Email address cannot be longer than 200 characters.")]
        public string Email { get; set; }

        /// <summary>
        /// Password has no Required rule, and nothing here checks that it matches PasswordAgain.
        /// </summary>
        [MaxLength(80, ErrorMessage = "Password cannot be longer than 80 characters.")]
        public string Password { get; set; }

        [MaxLength(80, ErrorMessage = "Password cannot be longer than 80 characters.")]
        public string PasswordAgain { get; set; }

        // A list of roles the user has, if any.
        public List<string> Roles { get; set; }

        // Meta data to indicate if the user is a new user or if they're in edit mode.
        public bool IsNew { get; set; }

        // Is 2fa enabled or not
        public bool Enable2FA { get; set; }

        // If user locked until a specific date or indefinitely.
        public DateTimeOffset? LockoutEndDate { get; set; }
    }
}
