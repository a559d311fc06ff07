/*
 * Whether an event records a use or an exception, stored as int16.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public enum EventType : short
    {
        Use = 0,
        Exception = 1
    }
}
