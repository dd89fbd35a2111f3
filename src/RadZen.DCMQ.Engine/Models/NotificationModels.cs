/*
 * E-mail notification payloads for the queue engine. ErrorNotificationModel carries the details of
 * one failed item. The destination models share a base class whose TemplateName selects the
 * DestinationDown or DestinationUp template, and whose format comes from
 * EmailNotifier.EmailFormat.
 */
using RadZen.Common.EmailNotifier;
using Soltelin.Common.Models.EmailNotification;

namespace RadZen.DCMQ.Models
{
    public class ErrorNotificationModel : IErrorNotificationModel
    {
        public string QueueName { get; set; }
        public string SourceAETitle { get; set; }
        public string DestinationAETitle { get; set; }
        public DateTime? ReceivedDateTime { get; set; }
        public string PatientName { get; set; }
        public string PatientID { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>A destination state e-mail, rendered by the template <see cref="TemplateName"/>.</summary>
    public abstract class DestinationNotificationModel : INotificationModel
    {
        public abstract string TemplateName { get; }
        public string TemplateFormat => EmailNotifier.EmailFormat;
        public string QueueName { get; set; }
        public string DestinationAETitle { get; set; }
        public string DestinationAddress { get; set; }
        public IEnumerable<EmailEnvelope> Recipients { get; set; }
        /// <summary>
        /// This explicit implementation gives the notifier interface only the envelope addresses,
        /// and returns null when Recipients is null.
        /// </summary>
        IEnumerable<string> INotificationModel.Recipients => Recipients?.Select(r => r.Address);
    }

    public class DestinationDownNotificationModel : DestinationNotificationModel
    {
        public override string TemplateName => "DestinationDown";
    }

    public class DestinationUpNotificationModel : DestinationNotificationModel
    {
        public override string TemplateName => "DestinationUp";
    }
}
