using Newtonsoft.Json;

namespace JiraPlug.Api.Serialization
{
    /// <summary>
    /// Fields set along with a workflow transition: the resolution, given by name.
    /// </summary>
    public class JiraTransitionFields
    {
        [JsonProperty(PropertyName = "resolution", NullValueHandling = NullValueHandling.Ignore)]
        public JiraResolution Resolution;

        public class JiraResolution
        {
            [JsonProperty(PropertyName = "name")]
            public string Name;
        }
    }
}
