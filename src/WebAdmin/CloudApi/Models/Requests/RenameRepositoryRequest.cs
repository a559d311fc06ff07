/*
 * JSON body carrying a repository's new name under the all-lowercase key "newname".
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class RenameRepositoryRequest
    {
        [JsonProperty("newname")]
        public string NewName { get; set; }
    }
}
