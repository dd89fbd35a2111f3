// Stand-in for Soltelin.EventBus (not served): the options AddEventBus is configured with.
namespace Soltelin.EventBus.Options
{
    public class EventBusOptions
    {
        public bool RootBus { get; private set; }
        public bool ClientBus { get; private set; }
        public bool LoggingSubscriber { get; private set; }

        public EventBusOptions AddDefaultRootBus(bool enabled)
        {
            RootBus = enabled;
            return this;
        }

        public EventBusOptions AddDefaultClientBus(bool enabled)
        {
            ClientBus = enabled;
            return this;
        }

        public EventBusOptions UseDefaultLoggingSubscriber(bool enabled)
        {
            LoggingSubscriber = enabled;
            return this;
        }
    }
}
