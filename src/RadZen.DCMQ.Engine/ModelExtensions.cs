/*
 * Converts data-layer queue definitions, queue entries, routing rules and routing rule filters
 * into new model objects by copying their fields. Each conversion is a static extension method
 * named ToModel, chosen by overload on the source type. The routing rule conversion calls the
 * filter overload for each child filter. The queue definition conversion builds its data transform
 * rule models inline. When a child collection on the source is null, the model gets an empty list
 * instead, so callers can enumerate it without a null check.
 */
using RadZen.DCMQ.Common.Data;
using RadZen.DCMQ.Models;

namespace RadZen.DCMQ.Engine
{
    /// <summary>
    /// Extension methods for converting data objects to models.
    /// </summary>
	public static class ModelExtensions
    {
        /// <summary>
        /// Converts a 'QueueDefinition' data object to a 'QueueDefinitionModel' object.
        /// </summary>
        /// <param name="data">The data object to convert.</param>
        /// <returns>A new 'QueueDefinitionModel' object.</returns>
        public static QueueDefinitionModel ToModel(this QueueDefinition data)
        {
            // MinSendDurationSecs and SendTimeoutSecs are explicitly cast to int, so the model
            // holds the narrowed value. DataTransformRules is left as a deferred Select with no
            // ToList. Each enumeration therefore re-reads the source collection and creates fresh
            // DataTransformRuleModel instances, so identity is not stable between passes. Each
            // rule's Action is stored as its ToString text in ActionName. A null source collection
            // becomes an empty list.
            return new QueueDefinitionModel()
            {
                QueueID = data.QueueID,
                Name = data.Name,
                LocalAETitle = data.LocalAETitle,
                MasqueradeAETitle = data.MasqueradeAETitle,
                RemoteAETitle = data.RemoteAETitle,
                RemoteHost = data.RemoteHost,
                RemotePort = data.RemotePort,
                ImagePath = data.ImagePath,
                MinSendDurationSecs = (int)data.MinSendDurationSecs,
                MaxImageSizeKilobytes = data.MaxImageSizeKilobytes,
                EnableTCPNoDelay = data.EnableTCPNoDelay,
                MaxPDVsPerPDU = data.MaxPDVsPerPDU,
                MaxAsyncOpsInvoked = data.MaxAsyncOpsInvoked,
                MaxAsyncOpsPerformed = data.MaxAsyncOpsPerformed,
                RequireTLS = data.RequireTLS,
                IgnoreSSLPolicyErrors = data.IgnoreSSLPolicyErrors,
                MaxRetries = data.MaxRetries,
                SendTimeoutSecs = (int)data.SendTimeoutSecs,
                TransmissionRate = data.TransmissionRate,
                IdleWaitIntervalMillisecs = data.IdleWaitIntervalMillisecs,
                IdleEchoIntervalSecs = data.IdleEchoIntervalSecs,

                DataTransformRules = data.DataTransformRules?.Select(d => new DataTransformRuleModel()
                {
                    RuleID = d.RuleID,
                    TagName = d.TagName,
                    ActionName = d.Action.ToString(),
                    Value = d.Value
                }) ?? new List<DataTransformRuleModel>()
            };
        }

        /// <summary>
        /// Converts a 'QueueEntry' data object to a 'QueueEntryModel' object.
        /// </summary>
        /// <param name="data">The data object to convert.</param>
        /// <returns>A new 'QueueEntryModel' object.</returns>
        public static QueueEntryModel ToModel(this QueueEntry data)
        {
            // Fields are copied as-is with no conversion. Status and Priority land in StatusValue
            // and PriorityValue. ReceivedDateTime and SentDateTime are assigned unchanged to the
            // Ticks-named properties, so both sides must already hold the same representation.
            return new QueueEntryModel()
            {
                QueueEntryID = data.QueueEntryID,
                QueueID = data.QueueID,
                FileID = data.FileID,
                StatusValue = data.Status,
                PriorityValue = data.Priority,
                Filename = data.Filename,
                FileSize = data.FileSize,

                SourceAETitle = data.SourceAETitle,
                SourceHost = data.SourceHost,
                DestAETitle = data.DestAETitle,
                DestHost = data.DestHost,
                DestPort = data.DestPort,
                Modality = data.Modality,

                SOPClassUID = data.SOPClassUID,
                SOPClassName = data.SOPClassName,
                TransferSyntaxUID = data.TransferSyntaxUID,
                TransferSyntaxName = data.TransferSyntaxName,

                PatientID = data.PatientID,
                PatientName = data.PatientName,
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

        /// <summary>
        /// Converts a 'RoutingRule' data object to a 'RoutingRuleModel' object.
        /// </summary>
        /// <param name="data">The data object to convert.</param>
        /// <returns>A new 'RoutingRuleModel' object.</returns>
        public static RoutingRuleModel ToModel(this RoutingRule data)
        {
            // Null SourceAETitle, DestAETitle or Modality become the "*" placeholder. For example,
            // a rule with Modality null and SourceAETitle "CT1" yields Modality "*" and
            // SourceAETitle "CT1". Filters, unlike the transform rules in the queue definition
            // conversion, are materialized with ToList through the RoutingRuleFilter overload, and
            // a null Filters becomes an empty list.
            return new RoutingRuleModel()
            {
                RuleID = data.RuleID,
                SourceAETitle = data.SourceAETitle ?? "*",
                DestAETitle = data.DestAETitle ?? "*",
                Modality = data.Modality ?? "*",
                Filters = data.Filters?.Select(r => ToModel(r)).ToList() ?? new List<RoutingRuleFilterModel>(),
                QueueID = data.QueueID
            };
        }

        /// <summary>
        /// Converts a 'RoutingRuleFilter' data object to a 'RoutingRuleFilterModel ' object.
        /// </summary>
        /// <param name="data">The data object to convert.</param>
        /// <returns>A new 'RoutingRuleFilterModel' object.</returns>
        public static RoutingRuleFilterModel ToModel(this RoutingRuleFilter data)
        {
            // A direct field copy. Op and FilterString pass through unchanged, and RoutingRuleId
            // keeps the filter's link to its parent rule.
            return new RoutingRuleFilterModel()
            {
                Id = data.Id,
                TagName = data.TagName,
                Op = data.Op,
                FilterString = data.FilterString,
                RoutingRuleId = data.RoutingRuleId
            };
        }
    }
}
