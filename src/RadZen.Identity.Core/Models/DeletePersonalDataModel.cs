namespace RadZen.Identity.Core.Models
{
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// View model for Deleting personal data
    /// </summary>
    public class DeletePersonalDataModel
    {
        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        /// <summary>
        /// Not validated; Password stays required even when this is false.
        /// </summary>
        public bool RequirePassword { get; set; }
    }
}
