/*
 * A Prism pub-sub event with no payload that requests the device update view.
 */
using Prism.Events;

namespace Common.Events
{
    public class NavigateToDeviceUpdateViewEvent : PubSubEvent
    {

    }
}
