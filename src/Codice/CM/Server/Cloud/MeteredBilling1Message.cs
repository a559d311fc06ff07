/*
 * Models one metered-billing usage event, storage or egress bytes for an org and project, and
 * wraps it in a Pub/Sub message. The message payload is the whole object serialized as UTF-8 JSON,
 * keyed by the JsonProperty names.
 */
using System;
using System.Runtime.Serialization;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.Cloud
{
    public class MeteredBilling1Message
    {
        public enum MetricType
        {
            /// <summary>
            /// StringEnumConverter writes these EnumMember strings for Metric, so StorageBytes is
            /// sent as "storage-bytes".
            /// </summary>
            [EnumMember(Value = "storage-bytes")]
            StorageBytes,
            [EnumMember(Value = "egress-bytes")]
            EgressBytes
        }

        [JsonProperty("unityOrgId")]
        public string UnityOrgId { get; init; }
        [JsonProperty("projectId")]
        public string ProjectId { get; init; } = string.Empty;
        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; init; }
        [JsonProperty("eventId")]
        public string EventId { get; init; }
        [JsonProperty("metric")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MetricType Metric { get; init; }
        [JsonProperty("absoluteValue")]
        public ulong AbsoluteValue { get; init; }
        [JsonProperty("deltaValue")]
        public long DeltaValue { get; init; }

        /// <summary>
        /// Every property above becomes a JSON field, and the message sets no Pub/Sub attributes or
        /// ordering key.
        /// </summary>
        public PubsubMessage ToPubsubMessage()
        {
            return new PubsubMessage
            {
                Data = ByteString.CopyFromUtf8(JsonConvert.SerializeObject(this)),
            };
        }
    }
}
