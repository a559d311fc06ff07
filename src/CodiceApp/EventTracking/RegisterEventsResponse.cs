/*
 * JSON model of the result of an event upload. ErrorCodeValue carries the numeric code, and the
 * counters report registered, discarded and failed events and achievements.
 */
using Newtonsoft.Json;

namespace CodiceApp.EventTracking
{
    public class RegisterEventsResponse
    {
        /// <summary>
        /// JsonIgnore keeps this out of serialization. It casts ErrorCodeValue without a range
        /// check, so a value outside 0 to 3 yields an unnamed ErrorCode.
        /// </summary>
        [JsonIgnore]
        public ErrorCode Error { get { return (ErrorCode)ErrorCodeValue; } }

        public int ErrorCodeValue { get; set; }
        public string Message { get; set; }
        public int RegisteredEvents { get; set; }
        public int DiscardedEvents { get; set; }
        public int RegisteredAchievements { get; set; }
        public int DiscardedAchievements { get; set; }
        public int FailedEvents { get; set; }

        public enum ErrorCode
        {
            Ok = 0,
            ClientError = 1,
            InvalidSessionToken = 2,
            ApiError = 3
        }
    }
}
