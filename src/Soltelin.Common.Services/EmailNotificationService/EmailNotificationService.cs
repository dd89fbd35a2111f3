/*
 * Builds a MIME message from an EmailMessage and sends it over SMTP with MailKit, taking the
 * default sender, server, port, SSL flag and credentials from the configured options. Send fills
 * in the sender, reply-to and recipient lists, then puts every text part and attachment into one
 * multipart/mixed body. It opens a new SMTP connection for that one message. Null recipient,
 * content and attachment collections are treated as empty. Any failure is thrown on to the caller,
 * so a true result only ever reports a completed send.
 */
namespace Soltelin.Common.Services.EmailNotificationService
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Options;
    using MimeKit;
    using MimeKit.Text;
    using Soltelin.Common.Models.EmailNotification;
    using Soltelin.Common.Services.OptionModels;
    using MailKit.Net.Smtp;

    public class EmailNotificationService : IEmailNotificationService
    {
        private EmailNotificationOptions options;
        public EmailNotificationService(IOptions<EmailNotificationOptions> options)
        {
            this.options = options.Value;
        }

        public async Task<bool> Send(EmailMessage content)
        {
            try
            {
                // When the message carries no FROM envelope, the configured sender name and
                // address are used instead.
                EmailEnvelope from = content.FROM ?? new EmailEnvelope
                {
                    Name = this.options.GetFromName(),
                    Address = this.options.GetFromAddress()
                };

                var mimeMessage = new MimeMessage();
                // add from
                mimeMessage.From.Add(new MailboxAddress(from.Name, from.Address));

                // add reply-to
                if(content.REPLYTO != null)
                {
                    mimeMessage.ReplyTo.Add(new MailboxAddress(content.REPLYTO.Name, content.REPLYTO.Address));
                }

                // add TO
                foreach (var c in content.TO ?? Enumerable.Empty<EmailEnvelope>())
                {
                    mimeMessage.To.Add(new MailboxAddress(c.Name, c.Address));
                }

                // add CC
                foreach (var c in content.CC ?? Enumerable.Empty<EmailEnvelope>())
                {
                    mimeMessage.Cc.Add(new MailboxAddress(c.Name, c.Address));
                }

                // add BCC
                foreach (var c in content.BCC ?? Enumerable.Empty<EmailEnvelope>())
                {
                    mimeMessage.Bcc.Add(new MailboxAddress(c.Name, c.Address));
                }

                // add others
                mimeMessage.Subject = content.Subject;

                // All parts go into a single mixed container, so plain text, HTML and Markdown
                // bodies arrive side by side as separate parts, not as alternatives of one body.
                var multipart = new Multipart("mixed");

                // add content
                foreach (var c in content.Contents ?? Enumerable.Empty<EmailContent>())
                {
                    switch(c.Type)
                    {
                        case EmailContentType.PlainText:
                            multipart.Add(new TextPart(TextFormat.Text)
                            {
                                Text = c.Content
                            });
                            break;
                        case EmailContentType.Html:
                            multipart.Add(new TextPart(TextFormat.Html)
                            {
                                Text = c.Content
                            });
                            break;
                        // Markdown is sent as plain text as it stands; it is not rendered to HTML
                        // here.
                        case EmailContentType.Markdown:
                            multipart.Add(new TextPart(TextFormat.Text)
                            {
                                Text = c.Content
                            });
                            break;
                        // Any other content type aborts the whole send before connecting, so
                        // nothing is delivered.
                        default:
                            throw new Exception("Unknown content type passed to Send.");
                    }
                }

                // attachments
                foreach (var attm in content.Attachments ?? Enumerable.Empty<EmailAttachment>())
                {
                    // A seekable stream is rewound, so an attachment that was already read
                    // elsewhere is still sent in full; a non-seekable stream is sent from wherever
                    // it currently stands.
                    if (attm.ContentStream.CanSeek)
                    {
                        attm.ContentStream.Seek(0, SeekOrigin.Begin);
                    }

                    // Each attachment becomes a base64-encoded part, marked as an attachment, with
                    // the given MIME type and file name.
                    var attachment = new MimePart(attm.MimeType)
                    {
                        Content = new MimeContent(attm.ContentStream, ContentEncoding.Default),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = attm.Filename,
                    };

                    multipart.Add(attachment);
                }

                // now set the multipart/mixed as the body of the message
                mimeMessage.Body = multipart;

                // Connect to the SMTP server
                using (var client = new SmtpClient())
                {
                    // A new client is connected, optionally authenticated and disconnected on each
                    // call, so no connection is shared between sends.
                    await client.ConnectAsync(this.options.GetServer(), this.options.GetPort(), this.options.GetSSL());

                    // If Username is provided, then Authenticate.
                    if (!string.IsNullOrEmpty(this.options.GetUsername()))
                    {
                        await client.AuthenticateAsync(this.options.GetUsername(), this.options.GetPassword());
                    }

                    await client.SendAsync(mimeMessage);
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return true;
        }
    }
}
