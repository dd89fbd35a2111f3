/*
 * Defines an event-bus message with no data, published after a licence is saved.
 */
using Soltelin.EventBus;

namespace RadZen.Common.LicenseChecker.UI.Messages;

public class LicenseConfigurationUpdatedMessage : IMessage
{
}
