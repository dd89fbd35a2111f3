/*
 * One file queued for sending under a destination profile. It records the entry's status and
 * priority, patient, study, series and instance metadata, file size, added and sent times and send
 * duration, source and destination endpoints, and the retries left and last error.
 */
using LiteDB;
using RadZen.MediaSCU.Globals;

namespace RadZen.MediaSCU.Data;

public class QueueEntry : Entity
{
    /// <summary>
    /// String key kept alongside the inherited ObjectId Id; IDatabaseService can fetch or delete an
    /// entry by either.
    /// </summary>
    public string QueueEntryID { get; set; }
    public QueueStatus Status { get; set; }
    public string ProfileID { get; set; }

    // Study and Series
    public string PatientName { get; set; }
    public string PatientID { get; set; }
    public string StudyID { get; set; }
    public string AccessionNumber { get; set; }
    public string StudyUID { get; set; }

    // Image and Object
    public string Filename { get; set; }
    public long FileSize { get; set; }
    public string SOPClassUID { get; set; }
    public string SOPClassName { get; set; }
    public string SeriesUID { get; set; }
    public string SeriesNumber { get; set; }
    public string InstanceUID { get; set; }
    public string InstanceNumber { get; set; }
    public string Modality { get; set; }

    public long AddedDateTime { get; set; }
    public long SentDateTime { get; set; }
    public long SendDuration { get; set; }

    // Source and Destination
    public string SourceAETitle { get; set; }
    public string SourceHost { get; set; }
    public string DestAETitle { get; set; }
    public string DestHost { get; set; }
    public int DestPort { get; set; }

    public int RetriesLeft { get; set; }
    public string ErrorMessage { get; set; }
    /// <summary>
    /// Set explicitly because the enum's zero value, and so the default, is Low.
    /// </summary>
    public QueuePriority Priority { get; set; } = QueuePriority.Medium;
}
