/*
 * Supplies the shared fields an email notifier needs, namely template name, recipients,
 * application name and logo URL, with the template format fixed to "email" and not settable.
 */
using RadZen.Common.EmailNotifier;
using System.Collections.Generic;

namespace RadZen.Identity.Core.Models
{
    /// <summary>
    /// Represents an identity notification model.
    /// </summary>
    public class IdentityNotificationModel : INotificationModel
    {
        public string TemplateName { get; set; }

        public string TemplateFormat => "email";

        public IEnumerable<string> Recipients { get; set; }

        public string ApplicationName { get; set; }

        public string LogoUrl { get; set; }
    }
}
