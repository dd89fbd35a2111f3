using System.ComponentModel.DataAnnotations;

namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Image export processor configuration settings model.
    /// </summary>
    public class ImageExportProcessorConfigurationModel : IQueueProcessorConfigurationModel
    {
        /// <summary>
        /// Gets or sets the export filename.
        /// </summary>
        [Required(ErrorMessage = "Export filename is required.")]
        [MaxLength(120, ErrorMessage = "Export filename cannot be longer than 120 characters.")]
        public string ExportFilename { get; set; }

        /// <summary>
        /// Gets or sets the export path.
        /// </summary>
        [Required(ErrorMessage = "Export path is required.")]
        [MaxLength(320, ErrorMessage = "Export path cannot be longer than 320 characters.")]
        public string ExportPath { get; set; }

        /// <summary>
        /// Gets or sets a setting indicating whether a metadata file is required.
        /// </summary>
        public bool IsMetadataFileRequired { get; set; }

        /// <summary>
        /// Gets or sets the metadata filename.
        /// </summary>
        [MaxLength(320, ErrorMessage = "Metadata path cannot be longer than 320 characters.")]
        public string MetadataFilename { get; set; }

        /// <summary>
        /// Gets or sets the metadata file template.
        /// </summary>
        [MaxLength(2048, ErrorMessage = "Metadata file template cannot be longer than 2K.")]
        public string MetadataTemplate { get; set; }

        /// <summary>
        /// Gets or sets the image format for exported images.
        /// </summary>
        [Required(ErrorMessage = "Image format is required.")]
        public string ExportImageFormat { get; set; } = "jpeg";

        /// <summary>
        /// Gets or sets the maximum number of days old an exported image can be.
        /// </summary>
        [Range(1, 365, ErrorMessage = "Images can be retained for a minimum of 1 day and up to 365 days.")]
        public int MaxAgeDays { get; set; }
    }
}
