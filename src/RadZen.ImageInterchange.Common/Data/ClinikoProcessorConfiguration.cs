/*
 * Holds settings for the Cliniko API processor: endpoint and base path, an API key that defaults
 * empty, upload name and description templates built from ${...} tokens, and a list of matching
 * rules that starts empty.
 */
using System;
using System.Collections.Generic;
using RadZen.Common.Configuration.Data;

namespace RadZen.ImageInterchange.Common.Data
{
    public class ClinikoProcessorConfiguration : ConfigurationData, IQueueProcessorConfiguration
    {
        public string APIEndpoint { get; set; } = "https://api.cliniko.com";
        public string APIBasePath { get; set; } = "v1";
        public string APIKey { get; set; } = String.Empty;
        public bool ReplaceExisting { get; set; } = false;

        public string UploadFilename { get; set; } = "${PatientName}_${SOPInstanceUID}.jpg";
        public string UploadFileDescription { get; set; } = "Study Date: ${StudyDate}; ${BodyPartExamined} ${ViewPosition}";

        public ICollection<ClinikoPatientMatchingRule> PatientMatchingRules { get; set; } = new List<ClinikoPatientMatchingRule>();

        public ClinikoProcessorConfiguration()
        {
            // Uses the runtime type name, so a subclass instance gets its own name.
            Name = GetType().Name;
        }
    }
}
