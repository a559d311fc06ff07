using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HalBot.Slack
{
    /// <summary>
    /// Maps a Slack event envelope with Newtonsoft.Json: the top-level fields bind to typed
    /// properties, while the inner event stays a raw JToken that can be converted to
    /// AppMentionEvent or MessageEvent once its type is known.
    /// </summary>
    public class SlackEvent
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        [JsonProperty("team_id")]
        public string TeamId { get; set; }

        [JsonProperty("api_app_id")]
        public string ApiAppId { get; set; }

        /// <summary>
        /// Kept untyped because its shape depends on the kind of event; ToObject on this token can
        /// yield one of the nested classes.
        /// </summary>
        [JsonProperty("event")]
        public JToken Event { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("authed_users")]
        public string[] AuthedUsers { get; set; }

        [JsonProperty("event_id")]
        public string EventId { get; set; }

        [JsonProperty("event_time")]
        public int EventTime { get; set; }

        /// <summary>
        /// Fields of an event that mentions the app, including who sent it, the text with the
        /// mention and the channel.
        /// </summary>
        public class AppMentionEvent
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("user")]
            public string User { get; set; }

            [JsonProperty("text")]
            public string Text { get; set; }

            /// <summary>
            /// Slack timestamps such as "1234567890.123456" are kept as strings so that no digits
            /// are lost.
            /// </summary>
            [JsonProperty("ts")]
            public string Ts { get; set; }

            [JsonProperty("channel")]
            public string Channel { get; set; }

            [JsonProperty("event_ts")]
            public string EventTs { get; set; }
        }

        public class MessageEvent
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("channel")]
            public string Channel { get; set; }

            [JsonProperty("user")]
            public string User { get; set; }

            [JsonProperty("text")]
            public string Text { get; set; }

            [JsonProperty("ts")]
            public string Ts { get; set; }
        }
    }
}
