/*
 * Newtonsoft.Json models for the Slack Web API and WebSocket traffic that SlackApi and
 * SlackBotClient handle. Response classes carry Ok together with an Error string for failures.
 * WebSocketMessage is the incoming envelope, whose payload stays a raw JToken. WebSocketMessageAck
 * is the reply that carries an envelope ID back.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HalBot.Slack
{
    public class OpenApplicationConnectionResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// The "url" field is the WebSocket address that SlackBotClient connects to when Ok is
        /// true.
        /// </summary>
        [JsonProperty("url")]
        public string WebSocketUri { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Serialized as the JSON body of the post-message request, with the field names taken from the
    /// JsonProperty attributes.
    /// </summary>
    public class PostMessageRequest
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class PostMessageResponse
    {
        [JsonProperty("ok")]
        public bool Ok { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("ts")]
        public string Ts { get; set; }

        [JsonProperty("message")]
        public PostedMessage Message { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        public class PostedMessage
        {
            [JsonProperty("text")]
            public string Text { get; set; }

            [JsonProperty("user")]
            public string User { get; set; }

            [JsonProperty("bot_id")]
            public string BotId { get; set; }

            [JsonProperty("attachments")]
            public JToken Attachments { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("subtype")]
            public string Subtype { get; set; }

            [JsonProperty("ts")]
            public string Ts { get; set; }
        }
    }

    public class WebSocketMessage
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// WebSocketMessageAck serializes a field with this same name.
        /// </summary>
        [JsonProperty("envelope_id")]
        public string EnvelopeId { get; set; }

        [JsonProperty("accepts_response_payload")]
        public bool AcceptsResponsePayload { get; set; }

        /// <summary>
        /// Kept as a raw JToken because the payload's shape differs from one message type to
        /// another.
        /// </summary>
        [JsonProperty("payload")]
        public JToken Payload { get; set; }
    }

    /// <summary>
    /// Serializes to {"envelope_id": "..."}, which is the whole text SlackBotClient sends back on
    /// the socket.
    /// </summary>
    public class WebSocketMessageAck
    {
        [JsonProperty("envelope_id")]
        public string EnvelopeId { get; set; }
    }
}
