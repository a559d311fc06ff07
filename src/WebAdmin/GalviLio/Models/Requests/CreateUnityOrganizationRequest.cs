/*
 * Describes the JSON body for creating an organization: a numeric id, an owner, a Unity
 * organization id checked by ValidUnityOrgId, and an optional OrganizationInfo.
 */
using Newtonsoft.Json;

using Codice.CM.Server.CloudProvider;

using WebAdmin.GalviLio.Validation;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class CreateUnityOrganizationRequest
    {
        [JsonProperty("id")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.Range(100000000UL, 4294967295UL)]
        public uint Id { get; set; }

        [JsonProperty("owner")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        public string Owner { get; set; }

        [JsonProperty("unityOrgId")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MaxLength(255)]
        [ValidUnityOrgId]
        public string UnityOrgId { get; set; }

        [JsonProperty("organizationInfo")]
        public OrganizationInfo OrganizationInfo { get; set; }
    }
}
