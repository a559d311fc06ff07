using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    public class CodeReviewerModel
    {
        /// <summary>
        /// User email address.
        /// </summary>
        [JsonProperty("reviewer")]
        public string Reviewer { get; set; }

        /// <summary>
        /// This uses the review's string form, for example "Reviewed". A string that matches no
        /// member makes deserialization throw.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        public CodeReviewModel.StatusEnum Status { get; set; }

        /// <summary>
        /// Add this flag if the user email address actually represents a group of users.
        /// </summary>
        public bool? IsGroup { get; set; }
    }
}
