// Stand-in for Soltelin.Patternfly (not served): writes the type of every message on the bus to the browser console.
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Soltelin.EventBus;

namespace Soltelin.Patternfly.Components.Utilities
{
    public class EventConsoleLogger : ComponentBase, IDisposable
    {
        [Inject] private IClientEventBus EventBus { get; set; }

        [Inject] private IJSRuntime JS { get; set; }

        private ISubscriber subscriber;

        // Not awaited: a circuit whose browser has gone waits on the JS call and would hold up every publisher.
        protected override void OnInitialized() => subscriber = EventBus.Subscribe<IMessage>((context, message) => { _ = LogAsync(context, message); return Task.CompletedTask; });

        private async Task LogAsync(EventContext context, IMessage message)
        {
            try
            {
                await InvokeAsync(() => JS.InvokeVoidAsync("console.log", "Event: " + message.GetType().Name).AsTask());
            }
            catch (Exception ex) when (ex is JSException or JSDisconnectedException or InvalidOperationException or OperationCanceledException)
            {
                // The browser is gone or not ready; the message is only for the console.
            }
        }

        public void Dispose() => EventBus.Unsubscribe(subscriber);
    }
}
