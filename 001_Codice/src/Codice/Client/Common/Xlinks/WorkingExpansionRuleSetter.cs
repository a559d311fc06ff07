using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    /// <summary>
    /// The expansion rules of an xlink hold at most one rule per container branch.
    /// </summary>
    public static class WorkingExpansionRuleSetter
    {
        /// <summary>
        /// True when a rule takes the same container branch to the same target branch.
        /// </summary>
        public static bool ContainsExpansionRule(IList<ExpansionRule> rules, ExpansionRule rule)
        {
            if (rules == null)
                return false;

            foreach (ExpansionRule existing in rules)
            {
                if (existing.Branch == rule.Branch &&
                    existing.TargetBranch == rule.TargetBranch)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A new list where newRule replaces the rule of its container branch, or is added. The
        /// list given is left as it is.
        /// </summary>
        public static IList<ExpansionRule> SetWorkingExpansionRule(
            IList<ExpansionRule> rules, ExpansionRule newRule)
        {
            List<ExpansionRule> result = new List<ExpansionRule>();

            if (rules != null)
            {
                foreach (ExpansionRule existing in rules)
                {
                    if (existing.Branch != newRule.Branch)
                        result.Add(existing);
                }
            }

            result.Add(newRule);
            return result;
        }
    }
}
