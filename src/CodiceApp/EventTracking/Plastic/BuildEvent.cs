/*
 * Builds an EventModel whose extra info starts with fixed product and platform fields, plus the
 * server type when one is set. CurrentPlatform and ServerType are shared across the process and
 * volatile, so every thread reads their latest values.
 */
namespace CodiceApp.EventTracking.Plastic
{
    public static class BuildEvent
    {
        public static volatile EventPlatform CurrentPlatform;
        public static volatile string ServerType;

        public static EventModel FromEventData(
            EventName eventName, EventType eventType, string extraInfo)
        {
            // With ServerType empty and extraInfo "a=b", the result is
            // "product=cloudedition:platform=" + the platform name + ":a=b".
            string fullExtraInfo = GetStaticExtraInfo() + ":" + extraInfo;

            return BuildEventModel.FromEventData(
                (short)eventName, (short)eventType, fullExtraInfo);
        }

        static string GetStaticExtraInfo()
        {
            string result = "product=cloudedition:platform=" + CurrentPlatform.ToString();
            if (string.IsNullOrEmpty(ServerType))
                return result;
            return result + ":server=" + ServerType;
        }
    }
}
