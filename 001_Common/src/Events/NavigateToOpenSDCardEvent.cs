/*
 * A Prism pub-sub event with no payload that requests opening the SD card view.
 */
using Prism.Events;

namespace Common.Events
{
    public class NavigateToOpenSDCardEvent : PubSubEvent
    {

    }
}
