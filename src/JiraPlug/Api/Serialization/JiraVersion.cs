/*
 * JSON shapes for versions: JiraVersion names the project by its key under "project", and
 * JiraVersionCreationResponse reads back the new id and name.
 */
using Newtonsoft.Json;

namespace JiraPlug.Api.Serialization
{
    public class JiraVersion
    {
        [JsonProperty(PropertyName = "description")]
        public string Description;

        [JsonProperty(PropertyName = "name")]
        public string Name;

        [JsonProperty(PropertyName = "project")]
        public string ProjectKey;

        /// <summary>
        /// A plain string, so its date format is passed through unchecked.
        /// </summary>
        [JsonProperty(PropertyName = "releaseDate")]
        public string ReleaseDate;
    }

    public class JiraVersionCreationResponse
    {
        [JsonProperty(PropertyName = "id")]
        public string Id;

        [JsonProperty(PropertyName = "name")]
        public string Name;
    }
}
