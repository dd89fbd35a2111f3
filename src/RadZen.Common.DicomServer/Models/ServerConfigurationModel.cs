using System.ComponentModel.DataAnnotations;

namespace RadZen.Common.DicomServer.Models
{
    /// <summary>Settings of one DICOM server, edited by the configuration modal and kept under the server's name.</summary>
    public class ServerConfigurationModel
    {
        [Required(ErrorMessage = "AE title is required.")]
        [StringLength(16, ErrorMessage = "AE title must be at most 16 characters.")]
        public string AETitle { get; set; } = "RADZEN";

        [Range(1, 65535, ErrorMessage = "Port must be between 1 and 65535.")]
        public int ServerPort { get; set; } = 11112;

        /// <summary>Local address to listen on; "0.0.0.0" for every interface.</summary>
        public string ServerIP { get; set; } = "0.0.0.0";

        /// <summary>0 = unlimited.</summary>
        public int MaxClientsAllowed { get; set; }
        public int MaxCommandBufferLength { get; set; } = 1024;
        public int MaxDataBufferLength { get; set; } = 1024 * 1024;
        /// <summary>0 = unlimited.</summary>
        public int MaxPDVsPerPDU { get; set; }
        public bool EnableTCPNoDelay { get; set; } = true;
        public bool RequireTLS { get; set; }
        public string CertificateName { get; set; }
        public string CertificatePassword { get; set; }

        internal ServerConfigurationModel Clone() => (ServerConfigurationModel)MemberwiseClone();
    }
}
