/*
 * Carries an organization's numeric id, owner, Unity organization id and name under the camel-case
 * JSON field names given by JsonProperty.
 */
using Newtonsoft.Json;

namespace WebAdmin.GalviLio.Models.Responses
{
    public class CloudOrganizationResponse
    {
        [JsonProperty("id")]
        public uint Id { get; set; }
        [JsonProperty("owner")]
        public string Owner { get; set; }
        [JsonProperty("unityOrgId")]
        public string UnityOrgId { get; set; }
        [JsonProperty("organizationName")]
        public string OrganizationName { get; set; }
    }
}
