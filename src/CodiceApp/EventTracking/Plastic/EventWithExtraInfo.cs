/*
 * Immutable pair of an event name and its extra info text, produced by the callbacks that
 * TrackEvent.Async receives.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public class EventWithExtraInfo
    {
        public readonly EventName EventName;
        public readonly string ExtraInfo;

        public EventWithExtraInfo(
            EventName eventName,
            string extraInfo)
        {
            EventName = eventName;
            ExtraInfo = extraInfo;
        }
    }
}
