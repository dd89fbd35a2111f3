// Stand-in for Soltelin.Patternfly (not served): the bus message the toaster shows.
using Soltelin.EventBus;
using Soltelin.Patternfly.Components.Alert;

namespace Soltelin.Patternfly.Messages
{
    public class ToastMessage : IMessage
    {
        public string Title { get; }
        public AlertColor Color { get; }
        public string Detail { get; }

        public ToastMessage(string title, AlertColor color, string detail = null)
        {
            Title = title;
            Color = color;
            Detail = detail;
        }
    }
}
