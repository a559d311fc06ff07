/*
 * Defines the JSON shapes for organization moving queues. Each entry holds an organization id,
 * status, goal, last error time and operation id. Outgoing queues hold metadata and cleanup lists,
 * and incoming queues add a data list.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public class QueuedOrganization
    {
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        /// <summary>
        /// Status and goal are serialized as enum names rather than numbers.
        /// </summary>
        [JsonProperty("status")]
        [JsonConverter(typeof(StringEnumConverter))]
        public QueuedOrganizationStatus Status { get; set; }

        [JsonProperty("goal")]
        [JsonConverter(typeof(StringEnumConverter))]
        public QueuedOrganizationGoal Goal { get; set; }

        [JsonProperty("lastErrorDate")]
        public DateTime? LastErrorDate { get; set; }

        [JsonProperty("operationId")]
        public string OperationId { get; set; }
    }

    public class OutgoingOrganizationQueues
    {
        /// <summary>
        /// Lists start empty, so a JSON document that omits a queue still deserializes to an empty
        /// list.
        /// </summary>
        [JsonProperty("metadataQueue")]
        public List<QueuedOrganization> MetadataQueue { get; set; } = [];

        [JsonProperty("cleanupQueue")]
        public List<QueuedOrganization> CleanupQueue { get; set; } = [];
    }

    public class IncomingOrganizationQueues
    {
        [JsonProperty("metadataQueue")]
        public List<QueuedOrganization> MetadataQueue { get; set; } = [];

        [JsonProperty("dataQueue")]
        public List<QueuedOrganization> DataQueue { get; set; } = [];

        [JsonProperty("cleanupQueue")]
        public List<QueuedOrganization> CleanupQueue { get; set; } = [];
    }
}
