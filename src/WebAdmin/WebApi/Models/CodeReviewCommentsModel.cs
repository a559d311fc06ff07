/*
 * Wraps a sequence of code review comments under the JSON key comments.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class CodeReviewCommentsModel
    {
        [JsonProperty("comments")]
        public IEnumerable<CodeReviewCommentModel> Comments { get; set; }
    }
}
