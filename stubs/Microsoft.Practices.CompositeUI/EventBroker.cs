// Stand-in for the host's event broker: only the subscription attribute and its thread option.
// Nothing here dispatches events; the host calls the subscribed handlers itself.
using System;

namespace Microsoft.Practices.CompositeUI.EventBroker
{
    public enum ThreadOption
    {
        UserInterface
    }

    public sealed class EventSubscriptionAttribute : Attribute
    {
        public EventSubscriptionAttribute(string topic, ThreadOption thread)
        {
        }
    }
}
