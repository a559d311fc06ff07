/*
 * JSON body for editing a trigger's name, position, path and filter; every field is optional.
 */
using Newtonsoft.Json;

namespace WebAdmin.CloudApi.Models.Requests
{
    public class EditTriggerRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// int?, so an omitted position stays null rather than reading as 0.
        /// </summary>
        [JsonProperty("position")]
        public int? Position { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("filter")]
        public string Filter { get; set; }
    }
}
