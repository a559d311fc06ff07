/*
 * Carries an organization's numeric id, owner and Unity organization id under camel-case JSON
 * field names.
 */
using Newtonsoft.Json;

namespace WebAdmin.GalviLio.Models.Responses
{
    public class UnityOrganizationResponse
    {
        [JsonProperty("id")]
        public uint Id { get; set; }
        [JsonProperty("owner")]
        public string Owner { get; set; }
        [JsonProperty("unityOrgId")]
        public string UnityOrgId { get; set; }
    }
}
