// Stand-in for Soltelin.EventBus (not served): the message, context, subscriber and bus contracts.
namespace Soltelin.EventBus
{
    /// <summary>Marks a class as a message that can travel over the bus.</summary>
    public interface IMessage
    {
    }

    /// <summary>Handle of one subscription, given back to <see cref="IClientEventBus.Unsubscribe"/>.</summary>
    public interface ISubscriber
    {
    }

    /// <summary>Context handed to every subscriber with the message.</summary>
    public class EventContext
    {
    }

    /// <summary>The bus components and services publish to and subscribe on.</summary>
    public interface IClientEventBus
    {
        ISubscriber Subscribe<T>(Func<EventContext, T, Task> handler) where T : IMessage;

        void Unsubscribe(ISubscriber subscriber);

        Task PublishAsync<T>(T message) where T : IMessage;
    }

    /// <summary>The application-wide bus.</summary>
    public interface IRootEventBus : IClientEventBus
    {
    }
}
