/*
 * Gives Blazor components a set of event-bus subscriptions that is built on first use and ended on
 * Dispose, and two helpers that publish a toast message on the same injected bus.
 */
using Microsoft.AspNetCore.Components;
using RadZen.Common.UI.Services;
using Soltelin.EventBus;
using Soltelin.Patternfly.Components.Alert;
using Soltelin.Patternfly.Messages;

namespace RadZen.Common.UI.Components
{
    /// <summary>Base of the RadZen components: bus subscriptions ended on dispose, and success / error toasts.</summary>
    public abstract class RadzenComponentBase : ComponentBase, IDisposable
    {
        [Inject]
        protected IClientEventBus EventBus { get; set; }

        private EventSubscriptions subscriptions;
        private bool disposed;

        protected void Subscribe<T>(Func<EventContext, T, Task> handler) where T : IMessage
        {
            (subscriptions ??= new EventSubscriptions(EventBus)).Add(handler);
        }

        protected Task RaiseSuccess(string message, string detail = null) =>
            EventBus.PublishAsync(new ToastMessage(message, AlertColor.Success, detail));

        protected Task RaiseError(string message, string detail = null) =>
            EventBus.PublishAsync(new ToastMessage(message, AlertColor.Danger, detail));

        protected virtual void OnDispose()
        {
        }

        /// <summary>Safe to re-enter: some components call base.Dispose() from OnDispose().</summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            // The flag is set before the override runs, so a nested Dispose call from OnDispose
            // stops at the check above, and the subscriptions end only after the override has
            // finished.
            disposed = true;
            OnDispose();
            subscriptions?.Dispose();
        }
    }
}
