/*
 * Builds an EventModel stamped with the current application and the UTC time of the call.
 */
using System;

namespace CodiceApp.EventTracking
{
    public static class BuildEventModel
    {
        /// <summary>
        /// Set once at start; every event built afterwards carries it.
        /// </summary>
        public static volatile Application CurrentApplication;

        public static EventModel FromEventData(short eventName, short eventType, string extraInfo)
        {
            EventModel result = new EventModel();
            // Until CurrentApplication is set it holds its default, Unknown (0).
            result.Application = (short)CurrentApplication;
            result.EventName = eventName;
            result.EventType = eventType;
            result.Date = DateTime.UtcNow;
            // A null extraInfo is stored as an empty string.
            result.ExtraInfo = extraInfo ?? string.Empty;
            return result;
        }
    }
}
