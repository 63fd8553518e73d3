/*
 * A Prism pub-sub event with no payload that requests the device information view.
 */
using Prism.Events;

namespace Common.Events
{
    public class NavigateToDeviceInformationsViewEvent : PubSubEvent
    {

    }
}
