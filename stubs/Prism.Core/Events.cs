// Stand-in for Prism.Events (PubSubEvent, IEventAggregator, EventAggregator) of the Prism.Core package
// (not served here). Subscribers run on the publisher's thread, as Prism's default ThreadOption does.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    public class PubSubEvent
    {
        private readonly List<Action> subscribers = new();

        public void Subscribe(Action action)
        {
            lock (subscribers)
            {
                // Keeps a strong reference, whereas Prism's Subscribe(Action) holds a weak one by
                // default and returns a SubscriptionToken.
                subscribers.Add(action);
            }
        }

        public void Publish()
        {
            Action[] current;
            lock (subscribers)
            {
                current = subscribers.ToArray();
            }

            foreach (Action action in current)
            {
                action();
            }
        }
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : PubSubEvent, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, PubSubEvent> events = new();

        public TEventType GetEvent<TEventType>() where TEventType : PubSubEvent, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out PubSubEvent existing))
                {
                    existing = new TEventType();
                    events[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }
}
