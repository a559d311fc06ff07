/*
 * JSON bodies exchanged between nodes while an organization moves. JsonProperty fixes the wire
 * names, so renaming a C# property does not change the JSON. Enums marked with StringEnumConverter
 * travel as their names, not their numbers. Adding, renaming or reordering enum members therefore
 * changes what the other node must accept.
 */
using System;
using Codice.Utils;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.Cloud.OrganizationMoving.Api
{
    /// <summary>
    /// Body that DestinationNodeRestClient posts to a destination node to enqueue an incoming
    /// organization.
    /// </summary>
    public sealed class MoveOrganizationInRequest
    {
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("unityOrganizationId")]
        public string UnityOrganizationId { get; set; }

        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }

        [JsonProperty("sourceNodeName")]
        public string SourceNodeName { get; set; }

        [JsonProperty("sourceNodeUri")]
        public string SourceNodeUri { get; set; }

        [JsonProperty("metadataBundleBlobKey")]
        public string MetadataBundleBlobKey { get; set; }

        /// <summary>
        /// Serialized as "Sync" or "Move".
        /// </summary>
        [JsonProperty("goal")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MoveInGoal Goal { get; set; }

        [JsonProperty("storage")]
        public StorageData Storage { get; set; }

        public enum MoveInGoal
        {
            Sync,
            Move
        }

        /// <summary>
        /// Storage location details carried inside the move-in request.
        /// </summary>
        public sealed class StorageData
        {
            [JsonProperty("bucketName")]
            public string BucketName { get; set; }

            [JsonProperty("serverId")]
            public string ServerId { get; set; }

            [JsonProperty("provider")]
            [JsonConverter(typeof(StringEnumConverter))]
            public StorageProvider Provider { get; set; }

            /// <summary>
            /// Sent under the key "credentials", even though the property name differs.
            /// </summary>
            [JsonProperty("credentials")]
            public string Base64Credentials { get; set; }

            /// <summary>
            /// Serialized by name, for example "Azure".
            /// </summary>
            public enum StorageProvider
            {
                Google,
                Azure,
                Amazon,
                Tencent
            }
        }
    }

    /// <summary>
    /// Describes an organization leaving this node, with the destination it goes to.
    /// </summary>
    public sealed class MoveOrganizationOutRequest
    {
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("destinationNodeName")]
        public string DestinationNodeName { get; set; }

        [JsonProperty("destinationNodeUri")]
        public string DestinationNodeUri { get; set; }

        [JsonProperty("goal")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MoveOutGoal Goal { get; set; }

        public enum MoveOutGoal
        {
            Sync,
            Move
        }
    }

    /// <summary>
    /// Body that SourceNodeRestClient sends to add an entry to the source node's outgoing history.
    /// </summary>
    public sealed class AddOutgoingOrganizationHistoryEntryRequest
    {
        [JsonProperty("organizationId")]
        public uint OrganizationId { get; set; }

        [JsonProperty("destinationNodeName")]
        public string DestinationNodeName { get; set; }

        [JsonProperty("destinationNodeUri")]
        public string DestinationNodeUri { get; set; }

        /// <summary>
        /// Plain string, filled by UpdateSourceOrganizationStatus with the name of an
        /// OutgoingStatus value.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Set to the same instant as the matching local incoming history entry.
        /// </summary>
        [JsonProperty("originalUtcTimestamp")]
        public DateTime OriginalUtcTimestamp { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
