/*
 * Pairs an attachment's file name and MIME type with its content stream. The constructor only
 * stores the three values, so the stream is kept as passed: it is neither read, copied nor
 * disposed here, and the caller must keep it open until it is used.
 */
using System.IO;

namespace Soltelin.Common.Models.EmailNotification
{
    public class EmailAttachment
    {
        public EmailAttachment(string filename, Stream contentStream, string mimeType)
        {
            this.Filename = filename;
            this.ContentStream = contentStream;
            this.MimeType = mimeType;
        }

        public string MimeType { get; set; }
        public Stream ContentStream { get; set; }
        public string Filename { get; set; }
    }
}
