/*
 * Defines a queue entry record that inherits a LiteDB Id and holds file, source, DICOM class and
 * syntax, patient and study details, timestamps and retry state, with a status enum that has alias
 * names.
 */
using LiteDB;

namespace RadZen.ImageInterchange.Common.Data
{
    public enum QueueStatus
    {
        Queued,
        Overwritten,
        InProgress,
        Sent,
        Cancelled,
        Error,
        /// <summary>
        /// New and Pending share Queued's value 0, so they compare equal, and ToString may return
        /// any of the three names.
        /// </summary>
        New = Queued,
        Pending = Queued,
        /// <summary>
        /// Failed has Error's value, 5.
        /// </summary>
        Failed = Error
    }

    public class QueueEntry : LiteDBEntity
    {
        public string QueueEntryID { get; set; }
        /// <summary>
        /// A new entry defaults to value 0, which is Queued.
        /// </summary>
        public QueueStatus Status { get; set; }
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public string SourceAETitle { get; set; }
        public string SourceHost { get; set; }
        public string SOPClassUID { get; set; }
        public string SOPClassName { get; set; }
        public string TransferSyntaxUID { get; set; }
        public string TransferSyntaxName { get; set; }

        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string PatientBirthDate { get; set; }
        public string PatientSex { get; set; }
        public string StudyID { get; set; }
        public string StudyUID { get; set; }

        public string InstanceUID { get; set; }

        public long ReceivedDateTime { get; set; }
        public long SentDateTime { get; set; }
        public long SendDuration { get; set; }
        public int RetriesLeft { get; set; }
        public string ErrorMessage { get; set; }
    }
}
