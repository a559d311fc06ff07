/*
 * JSON body defining a trigger by name, type, path, filter and repository type. All are free-form
 * strings and none is required, so any that are absent arrive as null.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class CreateTriggerRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("filter")]
        public string Filter { get; set; }

        [JsonProperty("repositoryType")]
        public string RepositoryType { get; set; }
    }
}
