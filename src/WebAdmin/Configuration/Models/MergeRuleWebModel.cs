/*
 * Holds one merge rule as edited in the web UI: whether it is enabled, a repository pattern, a
 * strategy, and matching criteria for the destination and source branches. Matching chooses
 * branches by name or by attribute, and its nested AttributeMatching pairs an attribute name with
 * an optional value.
 */
using System.ComponentModel.DataAnnotations;

using Codice.CM.Server.MergeRules;

namespace WebAdmin.Configuration.Models
{
    public class MergeRuleWebModel
    {
        [Display(Name = "Enabled")]
        public required bool IsEnabled { get; set; }

        [Required]
        [Display(Name = "Repositories pattern")]
        public string RepositoriesPattern { get; set; }

        [Required]
        [Display(Name = "Rule strategy")]
        public required RuleType Rule { get; set; }

        /// <summary>
        /// On a class-typed property Required only rejects null. The nested Matching members are
        /// validated by their own attributes.
        /// </summary>
        [Required]
        public Matching MatchingTo { get; set; }

        [Required]
        public Matching MatchingFrom { get; set; }

        public class Matching
        {
            [RequiredIfOtherNotPresent("BranchAttributes", ErrorMessage = "If the 'branch names' field is left empty, you must specify at least one attribute rule to do the matching")]
            [Display(Name = "Match these branch names")]
            public string BranchNames { get; set; }

            [Display(Name = "Branches with attribute")]
            public AttributeMatching[] BranchAttributes { get; set; }

            /// <summary>
            /// One shared instance with settable members, so a change made through it is seen by
            /// every user of Empty.
            /// </summary>
            public static readonly Matching Empty = new Matching
            {
                BranchNames = string.Empty,
                BranchAttributes = new AttributeMatching[0]
            };

            /// <summary>
            /// AttributeName is required. A null AttributeValue passes validation.
            /// </summary>
            public class AttributeMatching
            {
                [Required]
                [Display(Name = "Attribute:")]
                public string AttributeName { get; set; }

                [Display(Name = "Value:")]
                public string AttributeValue { get; set; }
            }
        }

        /// <summary>
        /// The underlying values follow declaration order starting at zero, so
        /// OnlyAllowMergesIfReviewed is 0 and OnlyAllowMergesFromChildren is 3.
        /// </summary>
        public enum RuleType
        {
            [Display(Name = "Only allow merges if reviewed")]
            OnlyAllowMergesIfReviewed,
            [Display(Name = "Restrict merges to branch")]
            RestrictMergesToBranch,
            [Display(Name = "Only allow merges from parent")]
            OnlyAllowMergesFromParent,
            [Display(Name = "Only allow merges from children")]
            OnlyAllowMergesFromChildren
        };
    }
}
