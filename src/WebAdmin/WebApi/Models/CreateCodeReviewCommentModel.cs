/*
 * Request body for adding a code review comment. RevisionId carries both Required and
 * JsonRequired: a long always satisfies Required, so JsonRequired is what makes Newtonsoft reject
 * a body without it instead of reading 0.
 */
using System.ComponentModel.DataAnnotations;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class CreateCodeReviewCommentModel
    {
        [Required]
        [JsonRequired]
        [JsonProperty("revisionId")]
        public long RevisionId { get; set; }

        [JsonProperty("locationSpec")]
        public string LocationSpec { get; set; }

        [JsonProperty("commentText")]
        public string CommentText { get; set; }

        [JsonProperty("type")]
        public CodeReviewCommentModel.CodeReviewCommentType? Type { get; set; }

        [JsonProperty("changesetId")]
        public long? ChangesetId { get; set; }
    }
}
