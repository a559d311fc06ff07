/*
 * JSON body for sending an organization from this node to a named destination node, either to sync
 * or to move it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.CloudApi.Models.Requests
{
    public sealed class MoveOrganizationOutRequest
    {
        /// <summary>
        /// Required; deserialization throws without it.
        /// </summary>
        [JsonRequired]
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("destinationNodeName")]
        public string DestinationNodeName { get; set; }

        [JsonProperty("destinationNodeUri")]
        public string DestinationNodeUri { get; set; }

        // Sync / Move
        public enum MoveOutGoal { Sync, Move }

        /// <summary>
        /// Given as the string "Sync" or "Move"; it is required, so an omitted goal throws rather
        /// than defaulting to Sync.
        /// </summary>
        [JsonRequired]
        [JsonProperty("goal")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MoveOutGoal Goal { get; set; }
    }
}
