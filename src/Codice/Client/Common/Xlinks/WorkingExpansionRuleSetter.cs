using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.Client.Common.Xlinks
{
    /// <summary>
    /// An xlink's expansion rules hold one rule per container branch: the working one.
    /// </summary>
    public static class WorkingExpansionRuleSetter
    {
        public static bool ContainsExpansionRule(
            IList<ExpansionRule> rules, ExpansionRule rule)
        {
            if (rules == null)
                return false;

            foreach (ExpansionRule existing in rules)
            {
                if (existing.Branch == rule.Branch
                    && existing.TargetBranch == rule.TargetBranch)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a new list: the given rules less any other rule for the same container branch,
        /// plus newRule.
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
