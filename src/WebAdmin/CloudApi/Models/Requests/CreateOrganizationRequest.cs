/*
 * JSON body describing an organization to create: a required numeric id plus an optional name,
 * owner and Unity org id. Metadata and config locations are each given as a base path and a
 * directory name.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class CreateOrganizationRequest
    {
        /// <summary>
        /// A missing id throws during deserialization; the string properties default to null.
        /// </summary>
        [JsonRequired]
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string OrganizationName { get; set; }

        [JsonProperty("owner")]
        public string Owner { get; set; }

        /// <summary>
        /// Nullable, so an omitted flag can be told apart from an explicit false.
        /// </summary>
        [JsonProperty("onlyRegister")]
        public bool? OnlyRegister { get; set; }

        [JsonProperty("metadataBasePath")]
        public string MetadataBasePath { get; set; }

        [JsonProperty("metadataDirectoryName")]
        public string MetadataDirectoryName { get; set; }

        [JsonProperty("configBasePath")]
        public string ConfigBasePath { get; set; }

        [JsonProperty("configDirectoryName")]
        public string ConfigDirectoryName { get; set; }

        [JsonProperty("unityOrgId")]
        public string UnityOrgId { get; set; }
    }
}
