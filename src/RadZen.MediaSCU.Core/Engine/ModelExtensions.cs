/*
 * Converts a stored queue entry into the QueueEntryModel used by the engine, copying its fields
 * one to one. It adds two display strings built from the entry, one naming the destination and one
 * describing the study.
 */
using System.Collections.Generic;
using System.Linq;
using RadZen.MediaSCU.Data;
using RadZen.MediaSCU.Models;

namespace RadZen.MediaSCU.Engine
{
    internal static class ModelExtensions
    {
        public static QueueEntryModel ToModel(this QueueEntry data)
        {
            return new QueueEntryModel()
            {
                QueueEntryID = data.QueueEntryID,
                Status = data.Status,
                ProfileID = data.ProfileID,
                Priority = data.Priority,
                SourceAETitle = data.SourceAETitle,
                DestAETitle = data.DestAETitle,
                DestHost = data.DestHost,
                DestPort = data.DestPort,
                DestPresentationName = data.GetDestPresentationName(),
                PatientName = data.PatientName,
                PatientID = data.PatientID,
                StudyID = data.StudyID,
                AccessionNumber = data.AccessionNumber,
                StudyUID = data.StudyUID,
                Filename = data.Filename,
                FileSize = data.FileSize,
                SOPClassUID = data.SOPClassUID,
                SOPClassName = data.SOPClassName,
                SeriesUID = data.SeriesUID,
                SeriesNumber = data.SeriesNumber,
                InstanceUID = data.InstanceUID,
                InstanceNumber = data.InstanceNumber,
                Modality = data.Modality,
                StudyPresentationName = data.GetStudyPresentationName(),
                AddedDateTime = data.AddedDateTime,
                SentDateTime = data.SentDateTime,
                RetriesLeft = data.RetriesLeft,
                ErrorMessage = data.ErrorMessage,
            };
        }

        /// <summary>
        /// Joins only the non-empty identifiers with ", " in the order name, patient ID, accession
        /// number, study ID, study UID. E.g. name "X^Y" and patient ID "123" with the rest empty
        /// give "X^Y, Patient ID: 123"; an entry with none gives an empty string.
        /// </summary>
        private static string GetStudyPresentationName(this QueueEntry data)
        {
            var list = new List<string>();
            if (!string.IsNullOrEmpty(data.PatientName))
            {
                list.Add(data.PatientName);
            }

            if (!string.IsNullOrEmpty(data.PatientID))
            {
                list.Add("Patient ID: " + data.PatientID);
            }

            if (!string.IsNullOrEmpty(data.AccessionNumber))
            {
                list.Add("Accession No.: " + data.AccessionNumber);
            }

            if (!string.IsNullOrEmpty(data.StudyID))
            {
                list.Add("Study ID: " + data.StudyID);
            }

            if (!string.IsNullOrEmpty(data.StudyUID))
            {
                list.Add("Study UID: " + data.StudyUID);
            }

            return string.Join(", ", list);
        }

        /// <summary>
        /// An entry without a profile ID gets an empty label even if destination fields are set;
        /// otherwise the label is AE@host:port, e.g. "PACS@host1:104".
        /// </summary>
        private static string GetDestPresentationName(this QueueEntry data)
        {
            if (string.IsNullOrEmpty(data.ProfileID))
            {
                return string.Empty;
            }
            else
            {
                return $"{data.DestAETitle}@{data.DestHost}:{data.DestPort}";
            }
        }
    }
}
