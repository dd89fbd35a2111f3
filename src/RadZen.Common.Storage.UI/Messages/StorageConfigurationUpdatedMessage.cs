/*
 * A message type that implements IMessage and carries no data, so only its type is conveyed.
 */
using Soltelin.EventBus;

namespace RadZen.Common.Storage.UI.Messages
{
    public class StorageConfigurationUpdatedMessage : IMessage
    {
    }
}
