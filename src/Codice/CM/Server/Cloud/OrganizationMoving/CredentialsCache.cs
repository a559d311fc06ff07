/*
 * Holds a JSON-serializable map from a string key to a storage credentials record. Each record
 * names a bucket, a server id, a storage provider and a credentials string. Keys are looked up
 * without regard to case.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public sealed class CredentialsCache
    {
        /// <summary>
        /// Keys are compared with the invariant-culture, case-insensitive comparer, so keys
        /// differing only in case refer to the same entry.
        /// </summary>
        [JsonProperty("cache")]
        public Dictionary<string, Credentials> Cache { get; set; } =
            new Dictionary<string, Credentials>(System.StringComparer.InvariantCultureIgnoreCase);

        public class Credentials
        {
            [JsonProperty("bucketName")]
            public string BucketName { get; set; }

            [JsonProperty("serverId")]
            public string ServerId { get; set; }

            /// <summary>
            /// StringEnumConverter writes the provider by its enum name rather than its number, and
            /// reads it back from that name.
            /// </summary>
            [JsonProperty("provider")]
            [JsonConverter(typeof(StringEnumConverter))]
            public StorageProvider Provider { get; set; }

            /// <summary>
            /// The property is named Base64Credentials, but its JSON key is "credentials".
            /// </summary>
            [JsonProperty("credentials")]
            public string Base64Credentials { get; set; }

            public enum StorageProvider
            {
                Google = 0,
                Azure = 1,
                Amazon = 2,
                Tencent = 3
            }
        }
    }
}
