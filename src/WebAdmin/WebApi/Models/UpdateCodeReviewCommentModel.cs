/*
 * Request body holding the replacement text for a code review comment, required by validation.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class UpdateCodeReviewCommentModel
    {
        [Required]
        [JsonProperty("newComment")]
        public string NewComment { get; set; }
    }
}
