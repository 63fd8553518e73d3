/*
 * A Prism pub-sub event with no payload that requests the support data sending view.
 */
using Prism.Events;

namespace Common.Events
{
    public class NavigateToSendSupportDataViewEvent : PubSubEvent
    {

    }
}
