using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// IsGroup has no JsonProperty, so its key follows the naming settings. When it is omitted it
    /// stays null, meaning unspecified.
    /// </summary>
    public class AddCodeReviewerModelV2
    {
        /// <summary>
        /// Email address of user which review should be requested from.
        /// </summary>
        [JsonProperty("reviewer")]
        public string Reviewer { get; set; }

        /// <summary>
        /// Denotes if the given reviewer is a group or a single user
        /// </summary>
        public bool? IsGroup { get; set; }
    }
}
