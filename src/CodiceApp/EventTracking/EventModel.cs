using System;

namespace CodiceApp.EventTracking
{
    /// <summary>
    /// A tracked event as it is stored and sent: who sent it, what happened and when (UTC).
    /// </summary>
    public class EventModel
    {
        public short Application;
        public short EventName;
        public short EventType;
        public DateTime Date;
        public string ExtraInfo;
    }
}
