/*
 * Defines the stored shapes of the DCMQ queue: queue definitions with their transform rules,
 * routing rules with tag filters, and queue entries. It also holds the enums used for status,
 * priority, list order and filter operation, and an extension that strips null characters from an
 * entry's text fields.
 */
using RadZen.Common.DataTransform;

namespace RadZen.DCMQ.Common.Data
{
    /// <summary>Entry status; aliases join the names the engine's classes write and read, stored values unchanged.</summary>
    public enum QueueStatus
    {
        Queued = 0,
        Replaced = 1,
        Active = 2,
        Completed = 3,
        Cancelled = 4,
        Error = 5,
        Paused = 6,
        Pending = 7,
        Deferred = 8,
        Orphaned = 9,
        Warning = 10,
        /// <summary>
        /// Each alias shares the number of its target, for example Open == Queued. Enum.ToString
        /// does not fix which name it gives for a shared value, so compare values, not names.
        /// </summary>
        Open = Queued,
        Sending = Active,
        Processing = Active,
        Succeeded = Completed,
        Failed = Error,
        /// <summary>
        /// Failed and Retrying both equal Error (5), so Status alone cannot tell a retrying entry
        /// from a failed one.
        /// </summary>
        Retrying = Error
    }

    /// <summary>
    /// The values 0, 5 and 10 leave gaps between them, and Normal is another name for Medium (5).
    /// </summary>
    public enum QueuePriority
    {
        Low = 0,
        Medium = 5,
        High = 10,
        Normal = Medium
    }

    /// <summary>
    /// There is only one order; Arrived is another name for ReceivedDateTime.
    /// </summary>
    public enum QueueEntryListOrder
    {
        ReceivedDateTime,
        Arrived = ReceivedDateTime
    }

    public enum ListOrder
    {
        Ascending,
        Descending
    }

    public enum RoutingRuleFilterOp
    {
        Equals,
        NotEquals,
        Contains,
        DoesNotContain,
        RegEx
    }

    /// <summary>
    /// One outbound destination: local and remote application entity titles, remote host and port,
    /// association limits, TLS, retry and timing settings, and the transform rules applied when
    /// sending to it.
    /// </summary>
    public class QueueDefinition
    {
        public string QueueID { get; set; }
        public string Name { get; set; }
        public string LocalAETitle { get; set; }
        public bool MasqueradeAETitle { get; set; }
        public string RemoteAETitle { get; set; }
        public string RemoteHost { get; set; }
        public int RemotePort { get; set; }
        public string ImagePath { get; set; }
        public long MinSendDurationSecs { get; set; }
        public long MaxImageSizeKilobytes { get; set; }
        public bool EnableTCPNoDelay { get; set; }
        public int MaxPDVsPerPDU { get; set; }
        public int MaxAsyncOpsInvoked { get; set; }
        public int MaxAsyncOpsPerformed { get; set; }
        public bool RequireTLS { get; set; }
        public bool IgnoreSSLPolicyErrors { get; set; }
        public int MaxRetries { get; set; }
        public long SendTimeoutSecs { get; set; }
        public string TransmissionRate { get; set; }
        public int IdleWaitIntervalMillisecs { get; set; }
        public int IdleEchoIntervalSecs { get; set; }
        public ICollection<DataTransformRule> DataTransformRules { get; set; }
    }

    public class DataTransformRule
    {
        public string RuleID { get; set; }
        public string QueueID { get; set; }
        public QueueDefinition QueueDefinition { get; set; }
        public string TagPath { get; set; }
        public string TagName { get; set; }
        /// <summary>
        /// Here Action is stored as the enum; DataTransformRuleModel keeps it as a name string and
        /// parses it on read.
        /// </summary>
        public DicomDataTransformAction Action { get; set; }
        public string Value { get; set; }
    }

    public class RoutingRule
    {
        public string RuleID { get; set; }
        public string SourceAETitle { get; set; }
        public string DestAETitle { get; set; }
        public string Modality { get; set; }
        public string QueueID { get; set; }
        public ICollection<RoutingRuleFilter> Filters { get; set; }
    }

    public class RoutingRuleFilter
    {
        public Guid Id { get; set; }
        public string RoutingRuleId { get; set; }
        public RoutingRule RoutingRule { get; set; }
        public RoutingRuleFilterOp Op { get; set; }
        public string TagName { get; set; }
        public string FilterString { get; set; }
    }

    public class QueueEntry
    {
        public string QueueEntryID { get; set; }
        public string QueueID { get; set; }
        public string FileID { get; set; }
        public QueueStatus Status { get; set; }
        public QueuePriority Priority { get; set; }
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
        /// <summary>
        /// Kept as a raw long; QueueEntryModel reads the same number as UTC DateTime ticks and
        /// treats 0 as unset.
        /// </summary>
        public long ReceivedDateTime { get; set; }
        public long SentDateTime { get; set; }
        public long SendDuration { get; set; }
        public int RetriesLeft { get; set; }
        public string ErrorMessage { get; set; }
    }
}

namespace RadZen.DCMQ.Common
{
    public static class QueueEntryExtensions
    {
        /// <summary>Removes null characters that some senders leave in tag values.</summary>
        public static Data.QueueEntry CleanNulls(this Data.QueueEntry entry)
        {
            // Only these six fields are cleaned. The entry is changed in place and returned, so
            // the caller's object and the result are the same instance.
            entry.InstanceUID = CleanNulls(entry.InstanceUID);
            entry.SOPClassName = CleanNulls(entry.SOPClassName);
            entry.SOPClassUID = CleanNulls(entry.SOPClassUID);
            entry.PatientID = CleanNulls(entry.PatientID);
            entry.PatientName = CleanNulls(entry.PatientName);
            entry.StudyID = CleanNulls(entry.StudyID);
            return entry;
        }

        /// <summary>
        /// A null value stays null through ?.; every embedded null is removed, not only trailing
        /// ones, so "1.2.3\0" becomes "1.2.3".
        /// </summary>
        private static string CleanNulls(string source) => source?.Replace("\0", string.Empty);
    }
}
