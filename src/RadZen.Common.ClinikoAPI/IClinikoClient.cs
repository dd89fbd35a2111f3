/*
 * Declares the client calls for finding patients and for listing, uploading and deleting their
 * attachments, with settable key, endpoint and base path strings.
 */
using RadZen.Common.ClinikoAPI.Models;

namespace RadZen.Common.ClinikoAPI
{
    public interface IClinikoClient
    {
        string APIKey { get; set; }
        string APIEndpoint { get; set; }
        string APIBasePath { get; set; }

        Task<Patient> GetPatient(long id);
        Task<Patient> GetPatientByOldReferenceId(string id);
        /// <summary>
        /// Returns a list, since one name and birth date can match more than one patient.
        /// </summary>
        Task<PatientList> FindPatientByNameBirthDate(string lastname, string firstname, DateTime birthDate);
        Task<PatientAttachmentList> ListPatientAttachmentsForPatient(long patientId);
        Task DeletePatientAttachment(long attachmentId);
        Task<PatientAttachment> UploadPatientAttachment(long patientId, string filename, Stream attachment, string description = null);
    }
}
