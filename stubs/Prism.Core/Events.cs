// Stand-in for Prism.Events (PubSubEvent, IEventAggregator, EventAggregator) of the Prism.Core package
// (not served here). Subscribers run on the publisher's thread, as Prism's default ThreadOption does.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    public abstract class EventBase
    {
    }

    public class PubSubEvent : EventBase
    {
        private readonly List<Action> subscribers = new();

        public void Subscribe(Action action)
        {
            lock (subscribers)
            {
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
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEventType), out EventBase existing))
                {
                    existing = new TEventType();
                    events[typeof(TEventType)] = existing;
                }

                return (TEventType)existing;
            }
        }
    }
}
