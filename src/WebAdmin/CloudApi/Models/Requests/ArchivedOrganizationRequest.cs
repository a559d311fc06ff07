/*
 * JSON body that identifies an archived organization by numeric id, with an optional name and
 * callback URI.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class ArchivedOrganizationRequest
    {
        /// <summary>
        /// Only id is required; a missing id makes deserialization throw.
        /// </summary>
        [JsonRequired]
        [JsonProperty("id")]
        public uint Id { get; set; }

        [JsonProperty("name")]
        public string OrganizationName { get; set; }

        [JsonProperty("callbackUri")]
        public string CallbackUri { get; set; }
    }
}
