/*
 * JSON body carrying a group's new name, which must be present or deserialization fails.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class GroupOperationRequest
    {
        [JsonRequired]
        [JsonProperty("newName")]
        public string NewName { get; set; }
    }
}
