/*
 * Plain data models for a DICOM queueing service. A queue definition describes one outbound
 * destination: its connection, send limits and the transform rules applied before sending. A queue
 * entry records one received instance and how its delivery went. Routing rules, each with tag
 * filters, choose which queue a received image joins. The statistics and status models report
 * counts and run state for a queue. The only logic here is in derived members: Action parses
 * ActionName, Status and Priority render enums as text, and ReceivedDateTime turns stored ticks
 * into a UTC time.
 */
using RadZen.Common.DataTransform;
using RadZen.DCMQ.Common.Data;

namespace RadZen.DCMQ.Models
{
    /// <summary>
    /// One outbound destination. Unset numbers stay 0 and unset strings stay null, except the
    /// async-operation limits (1) and the send timeout (60 seconds), which have non-zero defaults.
    /// </summary>
    public class QueueDefinitionModel
    {
        public string QueueID { get; set; }
        public string Name { get; set; }
        public string LocalAETitle { get; set; }
        /// <summary>
        /// In the tests, setting this while the peer refuses calling AE MODALITY makes a send of an
        /// image from MODALITY end with a "rejected" error.
        /// </summary>
        public bool MasqueradeAETitle { get; set; }
        public string RemoteAETitle { get; set; }
        public string RemoteHost { get; set; }
        public int RemotePort { get; set; }
        public string ImagePath { get; set; }
        public int MinSendDurationSecs { get; set; }
        public long MaxImageSizeKilobytes { get; set; }
        public bool EnableTCPNoDelay { get; set; }
        public int MaxPDVsPerPDU { get; set; }
        /// <summary>
        /// With the default of 1 for both limits, there is one outstanding operation in each
        /// direction unless a definition raises it.
        /// </summary>
        public int MaxAsyncOpsInvoked { get; set; } = 1;
        public int MaxAsyncOpsPerformed { get; set; } = 1;
        public bool RequireTLS { get; set; }
        public bool IgnoreSSLPolicyErrors { get; set; }
        public int MaxRetries { get; set; }
        /// <summary>
        /// Callers that leave this unset get 60 seconds; the tests' Queue helper lowers it to 10.
        /// </summary>
        public int SendTimeoutSecs { get; set; } = 60;
        public string TransmissionRate { get; set; }
        public int IdleWaitIntervalMillisecs { get; set; }
        public int IdleEchoIntervalSecs { get; set; }
        /// <summary>
        /// Can be null; the tests assign it only when a queue needs transforms, and
        /// ReconfigureQueue refuses a rule whose TagName is not a known keyword.
        /// </summary>
        public IEnumerable<DataTransformRuleModel> DataTransformRules { get; set; }
    }

    /// <summary>A transform rule as the sender applies it: <see cref="Action"/> is <see cref="ActionName"/> parsed.</summary>
    public class DataTransformRuleModel : IDicomDataTransformRule
    {
        public string RuleID { get; set; }
        public string TagPath { get; set; }
        public string TagName { get; set; }
        public string ActionName { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Has no backing field of its own: the getter parses ActionName on every read, and the
        /// setter writes the enum name back, so the two can never disagree.
        /// </summary>
        public DicomDataTransformAction Action
        {
            // Enum.Parse is case-sensitive here and throws for a null or unknown name. For
            // example, "Uppercase" parses, but "uppercase" throws.
            get => Enum.Parse<DicomDataTransformAction>(ActionName);
            set => ActionName = value.ToString();
        }
    }

    public class QueueEntryModel
    {
        public string QueueEntryID { get; set; }
        public string QueueID { get; set; }
        public string FileID { get; set; }
        public QueueStatus StatusValue { get; set; }
        /// <summary>
        /// The nameof arms fix the text for these four states; every other value falls back to
        /// ToString. The tests expect an entry whose StatusValue is QueueStatus.Failed to read
        /// "Error" here.
        /// </summary>
        public string Status => StatusValue switch
        {
            QueueStatus.Queued => nameof(QueueStatus.Queued),
            QueueStatus.Active => nameof(QueueStatus.Active),
            QueueStatus.Completed => nameof(QueueStatus.Completed),
            QueueStatus.Error => nameof(QueueStatus.Error),
            _ => StatusValue.ToString()
        };
        public QueuePriority PriorityValue { get; set; }
        /// <summary>
        /// Medium is pinned to its nameof; every other priority uses ToString.
        /// </summary>
        public string Priority => PriorityValue == QueuePriority.Medium ? nameof(QueuePriority.Medium) : PriorityValue.ToString();
        public string Filename { get; set; }
        public long FileSize { get; set; }
        public string SourceAETitle { get; set; }
        public string SourceHost { get; set; }
        public string DestAETitle { get; set; }
        public string DestHost { get; set; }
        public int DestPort { get; set; }
        public string Modality { get; set; }
        public string SOPClassUID { get; set; }
        public string SOPClassName { get; set; }
        public string TransferSyntaxUID { get; set; }
        public string TransferSyntaxName { get; set; }
        public string PatientID { get; set; }
        public string PatientName { get; set; }
        public string StudyID { get; set; }
        public string StudyUID { get; set; }
        public string InstanceUID { get; set; }
        public long ReceivedDateTimeTicks { get; set; }
        /// <summary>
        /// Zero, which is also the default, means "not recorded" and yields null. A positive tick
        /// count becomes a DateTime marked UTC, so the stored ticks must already be UTC.
        /// </summary>
        public DateTime? ReceivedDateTime => ReceivedDateTimeTicks > 0 ? new DateTime(ReceivedDateTimeTicks, DateTimeKind.Utc) : null;
        public long SentDateTimeTicks { get; set; }
        public long SendDuration { get; set; }
        /// <summary>
        /// The tests show this falling to 0 once the queue's MaxRetries are used up and the entry
        /// has failed.
        /// </summary>
        public int RetriesLeft { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// The "*" defaults mean a rule that sets only QueueID matches every source, destination and
    /// modality; the tests route all images this way. An image that no rule matches goes to the
    /// "orphan" queue.
    /// </summary>
    public class RoutingRuleModel
    {
        public string RuleID { get; set; }
        public string SourceAETitle { get; set; } = "*";
        public string DestAETitle { get; set; } = "*";
        public string Modality { get; set; } = "*";
        public string QueueID { get; set; }
        /// <summary>
        /// Starts as an empty list, so a rule with no filters matches on its AE titles and modality
        /// alone.
        /// </summary>
        public List<RoutingRuleFilterModel> Filters { get; set; } = new List<RoutingRuleFilterModel>();
    }

    public class RoutingRuleFilterModel
    {
        public Guid Id { get; set; }
        public string TagName { get; set; }
        public RoutingRuleFilterOp Op { get; set; }
        /// <summary>
        /// How this is read depends on Op: a literal for Equals, NotEquals and Contains, a pattern
        /// for RegEx.
        /// </summary>
        public string FilterString { get; set; }
        public string RoutingRuleId { get; set; }
    }

    /// <summary>
    /// Carries the arguments for ManageQueueEntry: TargetQueueID is used by "move", and Priority, a
    /// name such as "High", by "reprioritize".
    /// </summary>
    public class ManageQueueEntryModel
    {
        public string TargetQueueID { get; set; }
        public string Priority { get; set; }
    }

    public record QueueEntryCountModel(int Count);

    public class QueueEntryStatisticsModel
    {
        public string QueueID { get; set; }
        public int ErrorCount { get; set; }
        public int QueuedCount { get; set; }
        public int SentCount1Day { get; set; }
        public int SentCount { get; set; }
        public int CancelledCount { get; set; }
    }

    public class OutboundQueueStatusModel : QueueEntryStatisticsModel
    {
        /// <summary>
        /// There is no parameterless constructor, so every status object is tied to a queue when it
        /// is created.
        /// </summary>
        public OutboundQueueStatusModel(string queueId) => QueueID = queueId;

        public bool IsRunning { get; set; }
        public bool IsPaused { get; set; }
        public bool IsDestinationDown { get; set; }
        public bool RequireTLS { get; set; }
    }
}
