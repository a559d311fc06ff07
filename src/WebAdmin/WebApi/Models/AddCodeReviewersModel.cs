using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// When the key is absent the array is null. An empty array is not rejected.
    /// </summary>
    public class AddCodeReviewersModel
    {
        /// <summary>
        /// Email addresses of users whose feedback is required in code review
        /// </summary>
        [JsonProperty("reviewers")]
        public string[] Reviewers { get; set; }
    }
}
