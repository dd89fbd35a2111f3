/*
 * Declares the kinds of email body content and a holder pairing one kind with its text. Content
 * defaults to an empty string.
 */
namespace Soltelin.Common.Models.EmailNotification
{
    public enum EmailContentType
    {
        plain,
        text,
        html,
        Markdown,
        /// <summary>
        /// Alias members share values: PlainText and Text both equal plain (0), not text (1), and
        /// Html and HTML both equal html (2).
        /// </summary>
        PlainText = plain,
        Text = plain,
        Html = html,
        HTML = html
    };

    public class EmailContent
    {
        public string Content { get; set; } = "";
        public EmailContent()
        {
        }

        public EmailContent(EmailContentType type, string content)
        {
            Type = type;
            Content = content;
        }

        public EmailContentType Type { get; set; }
    }
}
