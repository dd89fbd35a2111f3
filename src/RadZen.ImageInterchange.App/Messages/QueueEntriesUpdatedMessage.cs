/*
 * An event-bus message carrying no data, announcing that queue entries changed.
 */
using Soltelin.EventBus;

namespace RadZen.ImageInterchange.App.Messages;

public class QueueEntriesUpdatedMessage : IMessage
{
}
