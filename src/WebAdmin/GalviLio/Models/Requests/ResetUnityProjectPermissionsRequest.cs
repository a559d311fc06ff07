/*
 * Describes the JSON body for resetting project permissions, which carries only the required group
 * names.
 */
using Newtonsoft.Json;

namespace WebAdmin.GalviLio.Models.Requests
{
    public class ResetUnityProjectPermissionsRequest
    {
        [JsonProperty("groupNames")]
        [System.ComponentModel.DataAnnotations.Required]
        public GroupNameInfo GroupNames { get; set; }
    }
}
