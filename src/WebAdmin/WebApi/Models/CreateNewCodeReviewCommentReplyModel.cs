/*
 * Request body for a reply to a code review comment: text required by model validation and an
 * optional comment type.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class CreateNewCodeReviewCommentReplyModel
    {
        [JsonProperty("type")]
        public CodeReviewCommentModel.CodeReviewCommentType? Type { get; set; }

        [Required]
        [JsonProperty("commentText")]
        public string CommentText { get; set; }
    }
}
