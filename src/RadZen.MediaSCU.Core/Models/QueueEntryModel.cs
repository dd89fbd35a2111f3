/*
 * Carries one queued DICOM send job: its status, the connection settings to send with, details
 * identifying the image file, and its timing, retry and priority data.
 */
using RadZen.MediaSCU.Globals;
using SysEnv = System.Environment;
using System.IO;

namespace RadZen.MediaSCU.Models
{
    public class QueueEntryModel
    {        
        public string QueueEntryID { get; set; }

        public QueueStatus Status { get; set; }


        #region Connection
        public string ProfileID { get; set; }

        public string SourceAETitle { get; set; }

        public string SourceHost { get; set; }

        public string DestAETitle { get; set; }

        public string DestHost { get; set; }

        public int DestPort { get; set; }

        public string DestPresentationName { get; set; }

        #endregion

        #region Image Info
        public string PatientName { get; set; }

        public string PatientID { get; set; }

        public string StudyID { get; set; }

        public string AccessionNumber { get; set; }

        public string StudyUID { get; set; }

        public string Filename { get; set; }

        /// <summary>
        /// Path.GetFileName strips the directory, so C:\scans\img1.dcm gives img1.dcm; a null
        /// Filename gives null.
        /// </summary>
        public string FilenameWithoutPath => Path.GetFileName(Filename);

        public long FileSize { get; set; }

        public string SOPClassUID { get; set; }

        public string SOPClassName { get; set; }

        public string SeriesUID { get; set; }

        public string SeriesNumber { get; set; }

        public string InstanceUID { get; set; }

        public string InstanceNumber { get; set; }

        public string Modality { get; set; }
        #endregion

        #region SCU
        public long AddedDateTime { get; set; }

        public long SentDateTime { get; set; }

        public long SendDuration { get; set; }

        public int RetriesLeft { get; set; }

        public string ErrorMessage { get; set; }


        /// <summary>
        /// New entries start at Medium priority unless it is set otherwise.
        /// </summary>
        public QueuePriority Priority { get; set; } = QueuePriority.Medium;
        #endregion

        #region Other Properties

        public string StudyPresentationName { get; set; }

        /// <summary>
        /// Clears only the connection settings and sets Status to None. Image details, timing,
        /// retries, error message and priority are kept.
        /// </summary>
        public void Reset()
        {
            ProfileID = null;
            SourceAETitle = null;
            SourceHost = null;
            DestAETitle = null;
            DestHost = null;
            DestPort = 0;
            Status = QueueStatus.None;
        }
        #endregion
    }
}
