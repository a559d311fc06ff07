/*
 * Holds one merge rule as it is read from or written to JSON: an enabled flag, a repository name
 * pattern, the rule kind, a "to" matching that selects destination branches, a "from" matching
 * that selects source branches, and an id. The properties are nullable or reference types, so
 * absent JSON keys stay null, and the rule checker treats a null flag as disabled and a null kind
 * as a passing rule.
 */
using System.Runtime.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Codice.CM.Server.MergeRules
{
    public class MergeRule
    {
        /// <summary>
        /// Kinds are written as the snake_case strings from EnumMember, not as numbers.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum RuleType
        {
            [EnumMember(Value = "only_allow_merges_if_reviewed")]
            OnlyAllowMergesIfReviewed,

            [EnumMember(Value = "restrict_merges_to_branch")]
            RestrictMergesToBranch,

            [EnumMember(Value = "only_allow_merges_from_parent")]
            OnlyAllowMergesFromParent,

            [EnumMember(Value = "only_allow_merges_from_children")]
            OnlyAllowMergesFromChildren,

            [EnumMember(Value = "only_allow_merges_with_merge_request")]
            OnlyAllowMergesWithMergeRequest
        }

        [JsonProperty("enabled")]
        public bool? IsEnabled { get; set; }

        [JsonProperty("repositories")]
        public string RepositoriesPattern { get; set; }

        [JsonProperty("rule")]
        public RuleType? Rule { get; set; }

        [JsonProperty("to")]
        public Matching MatchingTo { get; set; }

        [JsonProperty("from")]
        public Matching MatchingFrom { get; set; }

        [JsonProperty("id")]
        public int? Id { get; set; }

        /// <summary>
        /// A branch is selected if it matches any listed name pattern or any listed attribute
        /// entry.
        /// </summary>
        public class Matching
        {
            [JsonProperty("branchNames")]
            public string[] BranchNames { get; set; }

            [JsonProperty("branchesWithAttribute")]
            public AttributeMatching[] BranchAttributes { get; set; }

            public class AttributeMatching
            {
                [JsonProperty("attribute")]
                public string AttributeName { get; set; }

                [JsonProperty("value")]
                public string AttributeValue { get; set; }
            }
        }
    }
}
