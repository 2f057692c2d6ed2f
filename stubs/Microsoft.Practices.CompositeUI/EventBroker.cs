// Stand-in for the host's event broker: only the subscription attribute and its thread option.
// Nothing here dispatches events; the host calls the subscribed handlers itself.
using System;

namespace Microsoft.Practices.CompositeUI.EventBroker
{
    public enum ThreadOption
    {
        Publisher,
        Background,
        UserInterface
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class EventSubscriptionAttribute : Attribute
    {
        public EventSubscriptionAttribute(string topic, ThreadOption thread)
        {
            Topic = topic;
            Thread = thread;
        }

        public string Topic { get; }

        public ThreadOption Thread { get; }
    }
}
