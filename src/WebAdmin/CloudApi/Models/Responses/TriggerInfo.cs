/*
 * Describes one trigger by id, name, type, position, path, filter and repository type, with type
 * and repositoryType kept as plain strings rather than enums.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Responses
{
    public class TriggerInfo
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("position")]
        public int Position { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("filter")]
        public string Filter { get; set; }

        [JsonProperty("repositoryType")]
        public string RepositoryType { get; set; }
    }
}
