/*
 * Builds an email as sender, reply-to, recipient lists, subject, body parts and attachments. Every
 * list property starts out empty and Subject starts out empty, so callers can add to them at once
 * without null checks. The convenience constructor fills these from its arguments and always adds
 * exactly one body part.
 */
using System.Collections.Generic;

namespace Soltelin.Common.Models.EmailNotification
{
    public class EmailMessage
    {
        public EmailMessage() { }

        public EmailMessage(string subject, string content, EmailContentType type = EmailContentType.plain,
            EmailEnvelope from = null, ICollection<EmailEnvelope> to = null,
            ICollection<EmailEnvelope> cc = null, EmailEnvelope replyTo = null)
        {
            // From and reply-to are assigned only when given, so a null argument leaves the
            // property null rather than overwriting anything.
            if (from != null)
                FROM = from;
            if (replyTo != null)
                REPLYTO = replyTo;
            // The property initializers have already created the lists, so AddRange appends to
            // fresh empty lists; BCC is never filled by this constructor.
            if (to != null)
                TO.AddRange(to);
            if (cc != null)
                CC.AddRange(cc);
            Subject = subject;
            // The single body part takes the given type, which defaults to plain, so new
            // EmailMessage("Hi", "text") yields one plain-content entry.
            Contents.Add(new EmailContent(type, content));
        }

        public EmailEnvelope FROM { get; set; }
        public EmailEnvelope REPLYTO { get; set; }
        public List<EmailEnvelope> TO { get; set; } = new List<EmailEnvelope>();
        public List<EmailEnvelope> CC { get; set; } = new List<EmailEnvelope>();
        public List<EmailEnvelope> BCC { get; set; } = new List<EmailEnvelope>();
        public string Subject { get; set; } = "";
        public List<EmailContent> Contents { get; set; } = new List<EmailContent>();
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
    }
}
