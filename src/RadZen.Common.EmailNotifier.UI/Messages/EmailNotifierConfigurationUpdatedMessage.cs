/*
 * Empty event-bus message telling subscribers the email notifier configuration changed; receivers
 * reload it themselves.
 */
using Soltelin.EventBus;
using RadZen.Common.EmailNotifier.Models;

namespace RadZen.Common.EmailNotifier.UI.Messages;
public class EmailNotifierConfigurationUpdatedMessage : IMessage
{
}
