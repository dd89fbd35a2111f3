using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.EmailNotifier.Models
{
    /// <summary>
    /// Represents the email recipient.
    /// </summary>
    public class EmailRecipientModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the friendly/person name of email recipient, of up to 200 characters in length.
        /// </summary>
        /// <remarks>
        /// This value cannot be null, empty, or have maximum length more than 200 characters.
        /// </remarks>
        [Required(ErrorMessage = "Recipient name is required.")]
        [MaxLength(200, ErrorMessage = "Recipient name cannot be longer than 200 characters.")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the email address of the email recipient, of up to 200 characters in length.
        /// </summary>
        /// <remarks>
        /// This value cannot be null, empty, or have maximum length more than 200 characters.
        /// </remarks>
        [Required(ErrorMessage = "Recipient email address is required.")]
        [MaxLength(200, ErrorMessage = "Recipient email address cannot be longer than 200 characters.")]
        public string EmailAddress { get; set; }

        #endregion
    }
}
