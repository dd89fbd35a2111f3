/*
 * Maps stored queue configuration and queue entry records to their model classes by copying
 * properties one-to-one, with no conversion or validation.
 */
using RadZen.ImageInterchange.Common.Data;
using RadZen.ImageInterchange.Models;

namespace RadZen.ImageInterchange.Engine
{
    public static class ModelExtensions
    {
        /// <summary>
        /// The receiver must not be null: a null data throws NullReferenceException on the first
        /// property read, because an extension method does not guard against a null receiver.
        /// </summary>
        public static QueueConfigurationModel ToModel(this QueueConfiguration data)
        {
            return new QueueConfigurationModel()
            {
                ProcessorTypeID = data.ProcessorTypeID,
                RunIntervalSeconds = data.RunIntervalSeconds,
                MaxRetries = data.MaxRetries,
            };
        }

        /// <summary>
        /// Status is copied into StatusValue, and the stored received and sent times go into the
        /// Ticks properties unchanged. Any model field not set in this initializer keeps its
        /// default value.
        /// </summary>
        public static QueueEntryModel ToModel(this QueueEntry data)
        {
            return new QueueEntryModel()
            {
                QueueEntryID = data.QueueEntryID,

                StatusValue = data.Status,
                Filename = data.Filename,
                FileSize = data.FileSize,
                SourceAETitle = data.SourceAETitle,
                SourceHost = data.SourceHost,
                SOPClassUID = data.SOPClassUID,
                SOPClassName = data.SOPClassName,
                TransferSyntaxUID = data.TransferSyntaxUID,
                TransferSyntaxName = data.TransferSyntaxName,

                PatientID = data.PatientID,
                PatientName = data.PatientName,
                PatientBirthDate = data.PatientBirthDate,
                PatientSex = data.PatientSex,
                StudyID = data.StudyID,
                StudyUID = data.StudyUID,
                InstanceUID = data.InstanceUID,

                ReceivedDateTimeTicks = data.ReceivedDateTime,
                SentDateTimeTicks = data.SentDateTime,
                SendDuration = data.SendDuration,

                RetriesLeft = data.RetriesLeft,

                ErrorMessage = data.ErrorMessage
            };
        }
    }
}
