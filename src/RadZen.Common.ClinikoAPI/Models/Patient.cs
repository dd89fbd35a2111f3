/*
 * Models for patients and their attachments, plus the target url and form fields of a presigned
 * attachment post.
 */
namespace RadZen.Common.ClinikoAPI.Models
{
    public class Patient : ClinikoEntity
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string sex { get; set; }
        /// <summary>
        /// A link rather than the alerts themselves; the alert resource's id is parsed from the
        /// link.
        /// </summary>
        public LinkTo medical_alerts { get; set; }
    }

    public class PatientList : ItemList
    {
        public List<Patient> patients { get; set; }
    }

    public class PatientAttachment : ClinikoEntity
    {
        public string filename { get; set; }
        public string description { get; set; }
    }

    public class PatientAttachmentList : ItemList
    {
        public List<PatientAttachment> patient_attachments { get; set; }
    }

    public class AttachmentPresignedPost : IClinikoModel
    {
        public string url { get; set; }
        /// <summary>
        /// Form field names mapped to their string values.
        /// </summary>
        public Dictionary<string, string> fields { get; set; }
    }
}
