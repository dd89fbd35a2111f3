using System.ComponentModel.DataAnnotations;

using RadZen.Common.Storage.UI.Models;

namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Edit queue configuration model.
    /// </summary>
    public class EditQueueConfigurationModel
    {
        /// <summary>
        /// Gets or sets the queue processor service identifier.
        /// </summary>
        [Required(ErrorMessage = "Processor type must be selected.")]
        public string ProcessorTypeID { get; set; }

        /// <summary>
        /// Gets or sets the run interval in seconds.
        /// </summary>
        [Range(1, 300, ErrorMessage = "Run interval must be between 1 and 300 seconds.")]
        public int RunIntervalSeconds { get; set; } = 3;

        /// <summary>
        /// Gets or sets the maximum number of retries.
        /// </summary>
        [Range(0, 10, ErrorMessage = "Maxiumum number of retries must be between 0 and 10 inclusive.")]
        public int MaxRetries { get; set; } = 3;

        /// <summary>
        /// Gets or sets whether the processor should replace an existing image instead of creating a new one.
        /// </summary>
        public bool ReplaceExisting { get; set; }

        /// <summary>
        /// Gets or sets the export filename.
        /// </summary>
        [RequiredIfEquals(PropertyName = "ProcessorTypeID", PropertyValue = "image-export", ErrorMessage = "Export filename is required.")]
        [MaxLength(120, ErrorMessage = "Export filename cannot be longer than 120 characters.")]
        public string ExportFilename { get; set; }

        /// <summary>
        /// Gets or sets the export path.
        /// </summary>
        [RequiredIfEquals(PropertyName = "ProcessorTypeID", PropertyValue = "image-export", ErrorMessage = "Export path is required.")]
        [MaxLength(320, ErrorMessage = "Export path cannot be longer than 320 characters.")]
        public string ExportPath { get; set; }

        /// <summary>
        /// Gets or sets a setting indicating whether a metadata file is required.
        /// </summary>
        public bool IsMetadataFileRequired { get; set; }

        /// <summary>
        /// Gets or sets the metadata filename.
        /// </summary>
        [RequiredIfEquals(PropertyName = "IsMetadataFileRequired", PropertyValue = "True", ErrorMessage = "Metadata filename is required.")]
        [MaxLength(320, ErrorMessage = "Metadata path cannot be longer than 320 characters.")]
        public string MetadataFilename { get; set; }

        /// <summary>
        /// Gets or sets the metadata file template.
        /// </summary>
        [RequiredIfEquals(PropertyName = "IsMetadataFileRequired", PropertyValue = "True", ErrorMessage = "Metadat template is required.")]
        [MaxLength(2048, ErrorMessage = "Metadata file template cannot be longer than 2K.")]
        public string MetadataTemplate { get; set; }

        /// <summary>
        /// Gets or sets the endpoint for the API.
        /// </summary>
        [RequiredIfEquals(PropertyName = "ProcessorTypeID", PropertyValue = "cliniko", ErrorMessage = "API Endpoint is required,")]
        [MaxLength(200, ErrorMessage = "API Endpoint cannot be longer than 200 characters.")]
        public string APIEndpoint { get; set; } = "https://api.cliniko.com";

        /// <summary>
        /// Gets or sets the base API version to use.
        /// </summary>
        [RequiredIfEquals(PropertyName = "ProcessorTypeID", PropertyValue = "cliniko", ErrorMessage = "API Base Path is required.")]
        [MaxLength(80, ErrorMessage = "API Base Path cannot be longer than 80 characters.")]
        public string APIBasePath { get; set; } = "v1";

        /// <summary>
        /// Gets or sets the Cliniko API key.
        /// </summary>
        [RequiredIfEquals(PropertyName = "ProcessorTypeID", PropertyValue = "cliniko", ErrorMessage = "API Key is required.")]
        [MaxLength(200, ErrorMessage = "API Key cannot be longer than 200 characters.")]
        public string APIKey { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the filename for the image in Cliniko.
        /// </summary>
        [RequiredIfEquals(PropertyName = "ProcessorTypeID", PropertyValue = "cliniko", ErrorMessage = "Upload filename is required.")]
        [MaxLength(200, ErrorMessage = "Upload filename cannot be longer than 200 characters.")]
        public string UploadFilename { get; set; } = "${PatientName}_${SOPInstanceUID}.jpg";

        /// <summary>
        /// Gets or sets the image description
        /// </summary>
        [MaxLength(250, ErrorMessage = "Upload file description cannot be longer than 250 characters.")]
        public string UploadFileDescription { get; set; } = "Study Date: ${StudyDate}; ${BodyPartExamined} ${ViewPosition}";

        /// <summary>
        /// Gets or sets the patient matching rules list.
        /// </summary>
        public List<ClinikoPatientMatchingRuleModel> PatientMatchingRules { get; set; } = new List<ClinikoPatientMatchingRuleModel>();

        /// <summary>
        /// Gets or sets the image format for exported images.
        /// </summary>
        [RequiredIfEquals(PropertyName = "ProcessorTypeID", PropertyValue = "image-export", ErrorMessage = "Image format is required.")]
        public string ExportImageFormat { get; set; } = "jpeg";

        /// <summary>
        /// Gets or sets the maximum number of days old an exported image can be.
        /// </summary>
        [Range(1, 365, ErrorMessage = "Images can be retained for a minimum of 1 day and up to 365 days.")]
        public int MaxAgeDays { get; set; } = 7;
    }
}
