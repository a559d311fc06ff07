/*
 * Holds the data carried by one alert line. The JsonPropertyName attributes fix the camel-case
 * JSON keys, so renaming a property leaves the wire format unchanged.
 */
using System;

using System.Text.Json.Serialization;

namespace Codice.CM.Server.WatchDog
{
    public sealed class AlertTopicMessage
    {
        [JsonPropertyName("severity")]
        public string Severity { get; set; } 

        [JsonPropertyName("topic")]
        public string Topic { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; }

        [JsonPropertyName("originalTimestamp")]
        public DateTime OriginalTimestamp { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
