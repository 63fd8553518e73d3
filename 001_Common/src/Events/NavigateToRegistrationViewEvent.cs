/*
 * A Prism pub-sub event with no payload that requests the registration view.
 */
using Prism.Events;

namespace Common.Events
{
    public class NavigateToRegistrationViewEvent : PubSubEvent
    {

    }
}
