/*
 * JSON body for bringing an organization into this node from a source node, either to sync it or
 * to move it. It names the organization and its source, gives a metadata bundle blob key, and
 * describes the storage holding the data. Only organizationId and goal are required at the top
 * level. When a storage object is present, its provider is required too.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.CloudApi.Models.Requests
{
    public sealed class MoveOrganizationInRequest
    {
        // General
        [JsonRequired]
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

        // Sync / Move
        public enum MoveInGoal { Sync, Move }

        /// <summary>
        /// The goal is read as the enum name string through StringEnumConverter, for example
        /// "Move"; a missing goal throws.
        /// </summary>
        [JsonRequired]
        [JsonProperty("goal")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MoveInGoal Goal { get; set; }

        /// <summary>
        /// Optional; when absent, Storage stays null and none of its rules apply.
        /// </summary>
        [JsonProperty("storage")]
        public StorageData Storage { get; set; }

        /// <summary>
        /// Describes where the organization's data lives: a bucket, a server id, a provider and
        /// credentials.
        /// </summary>
        public class StorageData
        {
            [JsonProperty("bucketName")]
            public string BucketName { get; set; }

            [JsonProperty("serverId")]
            public string ServerId { get; set; }

            /// <summary>
            /// Required whenever storage is sent; it is given by name, such as "Azure".
            /// </summary>
            [JsonRequired]
            [JsonProperty("provider")]
            [JsonConverter(typeof(StringEnumConverter))]
            public StorageProvider Provider { get; set; }

            /// <summary>
            /// The JSON key is "credentials"; the value is kept as the raw string, and this class
            /// does no decoding.
            /// </summary>
            [JsonProperty("credentials")]
            public string Base64Credentials { get; set; }

            /// <summary>
            /// A provider name outside these four fails to deserialize.
            /// </summary>
            public enum StorageProvider { Google, Azure, Amazon, Tencent }
        }
    }
}
