/*
 * A Prism pub-sub event with no payload that requests the file synchronization view.
 */
using Prism.Events;

namespace Common.Events
{
    public class NavigateToFileSynchronizationViewEvent : PubSubEvent
    {

    }
}
