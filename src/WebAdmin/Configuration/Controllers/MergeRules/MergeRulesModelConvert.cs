/*
 * Converts merge rules between the server's MergeRule type and the web form model, in both
 * directions. Null entries in either array are dropped. Branch name lists travel as a single
 * comma-separated string on the web side and as a string array on the server side, with double
 * quotes wrapping names that contain a space or a comma. A missing matching section is shown to
 * the form as the shared Matching.Empty instance, and that same instance is turned back into null
 * on save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using WebAdmin.Configuration.Models;

using Codice.CM.Server.MergeRules;

namespace WebAdmin.Configuration.Controllers.MergeRules
{
    public static class MergeRulesModelConvert
    {
        /// <summary>
        /// A null array gives null, while null entries are skipped, so the result can be shorter
        /// than the input.
        /// </summary>
        public static MergeRuleWebModel[] ToWebModel(MergeRule[] mergeRules)
        {
            if (mergeRules == null)
                return null;

            List<MergeRuleWebModel> webModels = new List<MergeRuleWebModel>();

            for (int i = 0; i < mergeRules.Length; i++)
            {
                if (mergeRules[i] == null)
                    continue;

                webModels.Add(
                    MergeRuleTypeToWebModel(mergeRules[i]));
            }

            return webModels.ToArray();
        }

        public static MergeRule[] ToMergeRule(MergeRuleWebModel[] webModels)
        {
            if (webModels == null)
                return null;

            List<MergeRule> mergeRules = new List<MergeRule>();

            for (int i = 0; i < webModels.Length; i++)
            {
                if (webModels[i] == null)
                    continue;

                mergeRules.Add(
                    WebModelTypeToMergeRule(webModels[i]));
            }

            return mergeRules.ToArray();
        }

        /// <summary>
        /// A rule with no IsEnabled value is shown as disabled.
        /// </summary>
        private static MergeRuleWebModel MergeRuleTypeToWebModel(MergeRule rule)
        {
            if (rule == null)
                return null;

            return new MergeRuleWebModel()
            {
                IsEnabled = rule.IsEnabled.GetValueOrDefault(),
                RepositoriesPattern = rule.RepositoriesPattern,
                Rule = (MergeRuleWebModel.RuleType)rule.Rule.Value,
                MatchingFrom = MergeRuleMatchingToWebModel(rule.MatchingFrom),
                MatchingTo = MergeRuleMatchingToWebModel(rule.MatchingTo)
            };
        }

        private static MergeRule WebModelTypeToMergeRule(MergeRuleWebModel model)
        {
            if (model == null)
                return null;

            return new MergeRule()
            {
                IsEnabled = model.IsEnabled,
                RepositoriesPattern = model.RepositoriesPattern,
                Rule = (MergeRule.RuleType)model.Rule,
                MatchingFrom = WebModelMatchingToMergeRule(model.MatchingFrom),
                MatchingTo = WebModelMatchingToMergeRule(model.MatchingTo)
            };
        }

        /// <summary>
        /// Returns the shared Empty instance instead of null, so the form always has an object to
        /// bind to.
        /// </summary>
        private static MergeRuleWebModel.Matching MergeRuleMatchingToWebModel(
            MergeRule.Matching matching)
        {
            if (matching == null)
                return MergeRuleWebModel.Matching.Empty;

            MergeRuleWebModel.Matching result = new MergeRuleWebModel.Matching();

            result.BranchNames = ArrayToCommaSeparatedList(matching.BranchNames);

            // Attribute entries that are null or have no name are dropped in both directions.
            result.BranchAttributes = matching.BranchAttributes == null ? null :
                matching.BranchAttributes.
                    Where(brAtrr => brAtrr != null && !String.IsNullOrEmpty(brAtrr.AttributeName)).
                    Select(brAttr => new MergeRuleWebModel.Matching.AttributeMatching()
                    {
                        AttributeName = brAttr.AttributeName,
                        AttributeValue = brAttr.AttributeValue
                    }).ToArray();

            return result;
        }

        private static MergeRule.Matching WebModelMatchingToMergeRule(
            MergeRuleWebModel.Matching matching)
        {
            // The check compares references, so only the shared Empty instance maps back to null.
            // A new, empty Matching from the form still produces a non-null result.
            if (matching == null || (object)matching == (object)MergeRuleWebModel.Matching.Empty)
                return null;

            MergeRule.Matching result = new MergeRule.Matching();

            result.BranchNames = CommaSeparatedListToArray(matching.BranchNames);

            result.BranchAttributes = matching.BranchAttributes == null ? null :
                matching.BranchAttributes.
                    Where(brAttr => brAttr != null && !String.IsNullOrEmpty(brAttr.AttributeName)).
                    Select(brAttr => new MergeRule.Matching.AttributeMatching()
                    {
                        AttributeName = brAttr.AttributeName,
                        AttributeValue = brAttr.AttributeValue
                    }).ToArray();

            return result;
        }

        /// <summary>
        /// Null stays null and an empty array gives an empty string. Otherwise empty names are
        /// skipped and the rest are joined with ", ". Example: ["main", "my branch"] becomes: main,
        /// "my branch".
        /// </summary>
        public static string ArrayToCommaSeparatedList(string[] arr)
        {
            if (arr == null)
                return null;

            if (arr.Length == 0)
                return string.Empty;

             return String.Join(", ",
                arr.Where(name => !String.IsNullOrEmpty(name)).
                    Select(name => GetStringForCommaSeparatedList(name)));
        }

        /// <summary>
        /// Each match is either a double-quoted run with no inner quote or a run of characters
        /// other than commas and spaces. Example: main, "my branch" gives ["main", "my branch"]
        /// once the quotes are removed.
        /// </summary>
        public static string[] CommaSeparatedListToArray(string str)
        {
            if (str == null)
                return null;

            if (str == string.Empty)
                return new string[0];

            Regex regex = new Regex("(?<value>\"[^\"]*\"|[^, ]+)");
            return regex.Matches(str).Cast<Match>().Select(match =>
                RemoveWrappingQuotes(match.Groups["value"].Value.Trim())).
                Where(name => !String.IsNullOrEmpty(name)).ToArray();
        }

        static string GetStringForCommaSeparatedList(string str)
        {
            if (String.IsNullOrEmpty(str))
                return string.Empty;

            // Quotes are needed only when the name has a space or a comma, since those are the
            // separators the parser splits on.
            if (str.IndexOf(' ') != -1 || str.IndexOf(',') != -1)
                return String.Format("\"{0}\"", str);

            return str;
        }

        static string RemoveWrappingQuotes(string str)
        {
            if (String.IsNullOrEmpty(str))
                return string.Empty;

            // Strips a pair of quotes only when the first and last characters are both quotes, so
            // a bare name like main is returned unchanged.
            if (str.IndexOf('"') == 0 && str.LastIndexOf('"') == str.Length - 1)
            {
                str = str.Substring(1);
                str = str.Substring(0, str.Length - 1);
            }
            return str;
        }
    }
}
