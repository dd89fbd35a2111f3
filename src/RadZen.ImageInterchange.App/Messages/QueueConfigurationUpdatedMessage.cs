/*
 * An event-bus message carrying no data, announcing that the queue configuration changed.
 */
using Soltelin.EventBus;

namespace RadZen.ImageInterchange.App.Messages;

public class QueueConfigurationUpdatedMessage : IMessage
{
}
