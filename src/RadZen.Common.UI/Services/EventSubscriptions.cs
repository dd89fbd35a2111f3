/*
 * Keeps the handle the client event bus returns for each handler that is added, and passes every
 * handle to the bus's Unsubscribe on dispose.
 */
using Soltelin.EventBus;

namespace RadZen.Common.UI.Services
{
    /// <summary>The bus subscriptions of one component, all ended at once when it goes.</summary>
    public class EventSubscriptions : IDisposable
    {
        private readonly IClientEventBus eventBus;
        private readonly List<ISubscriber> subscribers = new();

        public EventSubscriptions(IClientEventBus eventBus)
        {
            this.eventBus = eventBus;
        }

        public void Add<T>(Func<EventContext, T, Task> handler) where T : IMessage
        {
            subscribers.Add(eventBus.Subscribe(handler));
        }

        public void Dispose()
        {
            subscribers.ForEach(eventBus.Unsubscribe);
            // Clearing the list makes a second Dispose call do nothing, instead of unsubscribing
            // the same handles again.
            subscribers.Clear();
        }
    }
}
