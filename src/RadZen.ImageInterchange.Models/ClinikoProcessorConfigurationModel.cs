using System.ComponentModel.DataAnnotations;

using RadZen.Common.Storage.UI.Models;

namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// The Cliniko image upload processor configuration settings model.
    /// </summary>
    public class ClinikoProcessorConfigurationModel : IQueueProcessorConfigurationModel
    {
        /// <summary>
        /// Gets or sets the endpoint for the API.
        /// </summary>
        [Required(ErrorMessage = "API Endpoint is required,")]
        [MaxLength(200, ErrorMessage = "API Endpoint cannot be longer than 200 characters.")]
        public string APIEndpoint { get; set; } = "https://api.cliniko.com";

        /// <summary>
        /// Gets or sets the base API version to use.
        /// </summary>
        [Required(ErrorMessage = "API Base Path is required.")]
        [MaxLength(80, ErrorMessage = "API Base Path cannot be longer than 80 characters.")]
        public string APIBasePath { get; set; } = "v1";

        /// <summary>
        /// Gets or sets the Cliniko API key.
        /// </summary>
        [Required(ErrorMessage = "API Key is required.")]
        [MaxLength(200, ErrorMessage = "API Key cannot be longer than 200 characters.")]
        public string APIKey { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets whether we should replace an existing image record instead of creating a new one.
        /// </summary>
        public bool ReplaceExisting { get; set; }

        /// <summary>
        /// Gets or sets the filename for the image in Cliniko.
        /// </summary>
        [Required(ErrorMessage = "Upload filename is required.")]
        [MaxLength(200, ErrorMessage = "Upload filename cannot be longer than 200 characters.")]
        public string UploadFilename { get; set; } = "${PatientName}_${SOPInstanceUID}.jpg";

        /// <summary>
        /// Gets or sets the image description
        /// </summary>
        [MaxLength(250, ErrorMessage = "Upload file description cannot be longer than 250 characters.")]
        public string UploadFileDescription { get; set; } = "Study Date: ${StudyDate}; ${BodyPartExamined} ${ViewPosition}";

        /// <summary>
        /// Gets or sets the patient matching rule collection.
        /// </summary>
        public ICollection<ClinikoPatientMatchingRuleModel> PatientMatchingRules { get; set; } = new List<ClinikoPatientMatchingRuleModel>();
    }
}
