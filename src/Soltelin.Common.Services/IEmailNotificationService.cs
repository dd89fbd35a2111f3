/*
 * Declares sending one EmailMessage, reporting the result as a boolean.
 */
using Soltelin.Common.Models.EmailNotification;
using System.Threading.Tasks;

namespace Soltelin.Common.Services
{
    public interface IEmailNotificationService
    {
        Task<bool> Send(EmailMessage content);
    }
}
