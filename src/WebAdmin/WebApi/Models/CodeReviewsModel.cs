/*
 * One page of code reviews with optional counts and paging data; every count and offset is
 * nullable, so null means a value not supplied rather than zero.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace WebAdmin.WebApi.Models
{
    public class CodeReviewsModel
    {
        [JsonProperty("reviews")]
        public IEnumerable<CodeReviewModel> Reviews { get; set; }

        [JsonProperty("total")]
        public int? Total { get; set; }

        [JsonProperty("reworkRequiredCount")]
        public int? ReworkRequiredCount { get; set; }

        [JsonProperty("underReviewCount")]
        public int? UnderReviewCount { get; set; }
    
        [JsonProperty("reviewedCount")]
        public int? ReviewedCount { get; set; }

        [JsonProperty("assignedToMe")]
        public int? AssignedToMe { get; set; }

        /// <summary>
        /// Offsets are unsigned, so they cannot be negative, and Direction is kept as a free
        /// string.
        /// </summary>
        [JsonProperty("nextOffset")]
        public uint? NextOffset { get; set; }
        [JsonProperty("previousOffset")]
        public uint? PreviousOffset { get; set; }
        [JsonProperty("direction")]
        public string Direction { get; set; }
    }
}
