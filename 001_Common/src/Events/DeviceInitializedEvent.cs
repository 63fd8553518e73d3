/*
 * A Prism pub-sub event with no payload, published when the device initializes.
 */
using Prism.Events;

namespace Common.Events
{
    public class DeviceInitializedEvent : PubSubEvent
    {

    }
}
