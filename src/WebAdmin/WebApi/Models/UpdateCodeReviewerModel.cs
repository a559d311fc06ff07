/*
 * Request body setting a reviewer's status, read from one of the three status strings.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Status must be sent; otherwise the enum would silently default to UnderReview (value 0).
    /// </summary>
    public class UpdateCodeReviewerModel
    {
        /// <summary>
        /// Enum: "Under review" "Reviewed" "Rework required"
        /// </summary>
        [Required]
        [JsonRequired]
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonProperty("status")]
        public CodeReviewModel.StatusEnum Status { get; set; }
    }
}
