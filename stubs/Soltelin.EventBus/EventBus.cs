// Stand-in for Soltelin.EventBus (not served): one in-process bus; a message goes to every subscriber of its type or a base type,
// but one published inside a Blazor renderer (circuit) skips the subscribers of other renderers.
using Microsoft.Extensions.Logging;

namespace Soltelin.EventBus
{
    public class EventBus : IRootEventBus
    {
        private readonly List<Subscriber> subscribers = new();
        private readonly ILogger<EventBus> logger;
        private readonly bool logMessages;

        public EventBus(ILogger<EventBus> logger, bool logMessages)
        {
            this.logger = logger;
            this.logMessages = logMessages;
        }

        public ISubscriber Subscribe<T>(Func<EventContext, T, Task> handler) where T : IMessage
        {
            var subscriber = new Subscriber(typeof(T), (context, message) => handler(context, (T)message), Circuit());
            lock (subscribers)
            {
                subscribers.Add(subscriber);
            }
            return subscriber;
        }

        public void Unsubscribe(ISubscriber subscriber)
        {
            lock (subscribers)
            {
                subscribers.Remove(subscriber as Subscriber);
            }
        }

        public async Task PublishAsync<T>(T message) where T : IMessage
        {
            if (logMessages)
            {
                logger.LogDebug("Event {MessageType} published.", message.GetType().Name);
            }

            Subscriber[] targets;
            var circuit = Circuit();
            lock (subscribers)
            {
                targets = subscribers.Where(s => s.MessageType.IsInstanceOfType(message) && (circuit == null || s.Circuit == null || s.Circuit == circuit)).ToArray();
            }

            var context = new EventContext();
            foreach (var subscriber in targets)
            {
                try
                {
                    await subscriber.Handler(context, message);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Subscriber of {MessageType} failed.", message.GetType().Name);
                }
            }
        }

        private static SynchronizationContext Circuit() =>
            SynchronizationContext.Current is { } context && context.GetType().Name == "RendererSynchronizationContext" ? context : null;

        private sealed record Subscriber(Type MessageType, Func<EventContext, object, Task> Handler, SynchronizationContext Circuit) : ISubscriber;
    }
}
