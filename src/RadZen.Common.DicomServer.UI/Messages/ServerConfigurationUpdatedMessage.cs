/*
 * Empty event-bus message whose type alone signals a changed server configuration.
 */
using Soltelin.EventBus;

namespace RadZen.Common.DicomServer.UI.Messages;

public class ServerConfigurationUpdatedMessage : IMessage
{
}
