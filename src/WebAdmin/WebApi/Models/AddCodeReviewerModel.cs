using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Nothing here rejects a missing or empty reviewer, so it arrives as null.
    /// </summary>
    public class AddCodeReviewerModel
    {
        /// <summary>
        /// Email address of user which review should be requested from.
        /// </summary>
        [JsonProperty("reviewer")]
        public string Reviewer { get; set; }
    }
}
