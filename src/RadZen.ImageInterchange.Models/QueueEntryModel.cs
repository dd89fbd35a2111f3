using RadZen.ImageInterchange.Common.Data;

namespace RadZen.ImageInterchange.Models
{
    /// <summary>
    /// Queue entry model.
    /// </summary>
    public class QueueEntryModel
    {
        /// <summary>
        /// Gets or sets the entry identifier.
        /// </summary>
        public string QueueEntryID { get; set; }

        /// <summary>
        /// Gets the status description.
        /// </summary>
        public string Status
        {
            get
            {
                // This is the display text of StatusValue. A value with no named QueueStatus
                // member comes out as its number.
                return StatusValue.ToString();
            }
        }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public QueueStatus StatusValue { get; set; }

        /// <summary>
        /// Gets or sets the filename.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// Gets or sets the file size (bytes).
        /// </summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Gets or sets the source AE title.
        /// </summary>
        public string SourceAETitle { get; set; }

        /// <summary>
        /// Gets or sets the source host/connection.
        /// </summary>
        public string SourceHost { get; set; }

        /// <summary>
        /// Gets or sets the SOP Class UID.
        /// </summary>
        public string SOPClassUID { get; set; }

        /// <summary>
        /// Gets or sets the SOP Class Name.
        /// </summary>
        public string SOPClassName { get; set; }

        /// <summary>
        /// Gets or sets the Transfer Syntax UID;
        /// </summary>
        public string TransferSyntaxUID { get; set; }

        /// <summary>
        /// Gets or sets the Transfer Syntax Name.
        /// </summary>
        public string TransferSyntaxName { get; set; }

        /// <summary>
        /// Gets or sets the patient's name.
        /// </summary>
        public string PatientName { get; set; }

        /// <summary>
        /// Gets or sets the patient ID.
        /// </summary>
        public string PatientID { get; set; }

        /// <summary>
        /// Gets or sets the patient's birth date.
        /// </summary>
        public string PatientBirthDate { get; set; }

        /// <summary>
        /// Gets or sets the patient's sex.
        /// </summary>
        public string PatientSex { get; set; }

        /// <summary>
        /// Gets or sets the study ID.
        /// </summary>
        public string StudyID { get; set; }

        /// <summary>
        /// Gets or sets the Study UID.
        /// </summary>
        public string StudyUID { get; set; }

        /// <summary>
        /// Gets or sets the instance UID.
        /// </summary>
        public string InstanceUID { get; set; }

        /// <summary>
        /// Gets or sets the ticks of the date and time the file was received.
        /// </summary>
        public long ReceivedDateTimeTicks { get; set; }

        /// <summary>
        /// Gets or sets the datetime that the file was received.
        /// </summary>
        public DateTime? ReceivedDateTime
        {
            get
            {
                // Zero or negative ticks mean no received time, so null round-trips through 0. A
                // value of exactly DateTime.MinValue (0 ticks) also reads back as null.
                if(ReceivedDateTimeTicks <= 0)
                {
                    return null;
                }

                // The result always has DateTimeKind.Unspecified. Ticks above
                // DateTime.MaxValue.Ticks make this constructor throw ArgumentOutOfRangeException.
                return new DateTime(ReceivedDateTimeTicks);
            }
            set
            {
                // Only the tick count is kept, so the Kind of the assigned value is lost.
                ReceivedDateTimeTicks = value.HasValue ? value.Value.Ticks : 0;
            }
        }

        /// <summary>
        /// Gets or sets the ticks of the date and time the file was sent (if applicable).
        /// </summary>
        public long SentDateTimeTicks { get; set; }

        /// <summary>
        /// Gets or sets the date and time the file was sent (if applicable).
        /// </summary>
        public DateTime? SentDateTime
        {
            get
            {
                // As with ReceivedDateTime, zero or negative ticks read as not sent.
                if (SentDateTimeTicks <= 0)
                {
                    return null;
                }

                return new DateTime(SentDateTimeTicks);
            }
            set
            {
                // Null clears to 0, and the Kind of the assigned value is not kept.
                SentDateTimeTicks = value.HasValue ? value.Value.Ticks : 0;
            }
        }

        /// <summary>
        /// Gets or sets the time in milliseconds taken to send the image.
        /// </summary>
        public long SendDuration { get; set; }

        /// <summary>
        /// Gets or sets the number of retries remaining.
        /// </summary>
        public int RetriesLeft { get; set; }

        /// <summary>
        /// Gets or sets an error message related to the queue item (if any).
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
