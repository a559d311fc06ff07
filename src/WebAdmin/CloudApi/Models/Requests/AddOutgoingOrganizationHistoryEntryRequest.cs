/*
 * Carries the JSON body for recording an outgoing organization history entry. It holds the
 * organization, the destination node name and URI, a free-form status and message, and the moment
 * the event originally happened in UTC.
 */
using System;

using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public sealed class AddOutgoingOrganizationHistoryEntryRequest
    {
        /// <summary>
        /// JsonRequired makes deserialization throw when organizationId is absent.
        /// </summary>
        [JsonRequired]
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("destinationNodeName")]
        public string DestinationNodeName { get; set; }

        [JsonProperty("destinationNodeUri")]
        public string DestinationNodeUri { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Also required; the other string properties stay null when omitted.
        /// </summary>
        [JsonRequired]
        [JsonProperty("originalUtcTimestamp")]
        public DateTime OriginalUtcTimestamp { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
