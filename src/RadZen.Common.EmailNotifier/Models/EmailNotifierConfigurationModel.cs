using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.EmailNotifier.Models
{
    /// <summary>
    /// Represents the model for email notifier configuration.
    /// </summary>
    public class EmailNotifierConfigurationModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the source SMTP address to send emails from, of up to 200 characters in length.
        /// </summary>
        /// <remarks>
        /// This value cannot be null, empty, or have maximum length more than 200 characters.
        /// </remarks>
        [Required(ErrorMessage = "From address is required.")]
        [MaxLength(200, ErrorMessage = "From address cannot be longer than 200 characters.")]
        public string FromAddress { get; set; }

        /// <summary>
        /// Gets or sets the friendly name of the source being sent via email, of up to 200 characters in length.
        /// </summary>
        /// <remarks>
        /// This value cannot be null, empty, or have maximum length more than 200 characters.
        /// </remarks>
        [Required(ErrorMessage = "From name is required.")]
        [MaxLength(200, ErrorMessage = "From name cannot be longer than 200 characters.")]
        public string FromName { get; set; }

        /// <summary>
        /// Gets or sets the SMTP server, of up to 200 characters in length.
        /// </summary>
        /// <remarks>
        /// This value cannot be null, empty, or have maximum length more than 200 characters.
        /// </remarks>
        [Required(ErrorMessage = "SMTP server is required.")]
        [MaxLength(200, ErrorMessage = "SMTP server cannot be longer than 200 characters.")]
        public string Server { get; set; }

        /// <summary>
        /// Gets or sets the SMTP server port to connect.
        /// </summary>
        /// <remarks>
        /// This value cannot be less than 1 or more than 65535.
        /// </remarks>
        [Range(1, 65535, ErrorMessage = "SMTP server port must be between 1 and 65535.")]
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets the value whether the SMTP server requires SSL or not for connection.
        /// </summary>
        public bool RequireSSL { get; set; }

        /// <summary>
        /// Gets or sets the SMTP server username if required for connection, of up to 200 characters in length.
        /// </summary>
        [MaxLength(200, ErrorMessage = "SMTP server username be longer than 200 characters.")]
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the SMTP server password if required for conection, of up to 200 characters in length.
        /// </summary>
        [MaxLength(200, ErrorMessage = "SMTP server password cannot be longer than 200 characters.")]
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the collections of recipients to send email notifications to. Default is null (none required).
        /// </summary>
        public ICollection<EmailRecipientModel> Recipients { get; set; } = null;

        /// <summary>
        /// Gets or sets the (in milliseconds) maximum timeout to attempt when sending email to the SMTP server. Default is 5000.
        /// </summary>
        /// <remarks>
        /// This value cannot less than 500 or greater than 180000 (3 minutes).
        /// </remarks>
        [Range(500, 180000, ErrorMessage = "Send timeout must be between 500 and 180000 ms.")]
        public int SendTimeoutMillisecs { get; set; } = 5000;

        #endregion
    }
}
