/*
 * Decides whether an xlink definition differs from an earlier one. IsTargetChanged ignores
 * expansion rules, while IsChanged also compares them.
 */
using System.Collections.Generic;

namespace PlasticPipe5.Codice.CM.Common.Tree
{
    public static class XlinkChangedChecker
    {
        public static bool IsTargetChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, false);
        }

        public static bool IsChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, true);
        }

        /// <summary>
        /// The same reference, or two nulls, counts as unchanged; one null counts as changed. Flags
        /// and GUIDs are compared first. The repository name is compared only when the repository
        /// is not relative, and the server only when the server is not relative, through
        /// ServerLocator.
        /// </summary>
        private static bool IsChanged(Xlink oldXlink, Xlink newXlink, bool bCheckRules)
        {
            if (oldXlink == newXlink)
                return false;

            if (oldXlink == null || newXlink == null)
                return true;

            if (oldXlink.GUID != newXlink.GUID)
                return true;

            if (oldXlink.ChangesetGuid != newXlink.ChangesetGuid)
                return true;

            if (oldXlink.Writable != newXlink.Writable)
                return true;

            if (oldXlink.RelativeServer != newXlink.RelativeServer)
                return true;

            if (oldXlink.RelativeRepository != newXlink.RelativeRepository)
                return true;

            if (bCheckRules && AreExpansionRulesChanged(oldXlink.ExpansionRules, newXlink.ExpansionRules))
                return true;

            // A missing RepSpec on both sides is unchanged; on one side only it is a change.
            if (oldXlink.RepSpec == null)
                return newXlink.RepSpec != null;

            if (newXlink.RepSpec == null)
                return true;

            if (!oldXlink.RelativeRepository && oldXlink.RepSpec.Name != newXlink.RepSpec.Name)
                return true;

            return !oldXlink.RelativeServer && !ServerLocator.Get().AreSameServer(oldXlink.RepSpec.Server, newXlink.RepSpec.Server);
        }

        /// <summary>
        /// A null list counts as empty. Rules are compared position by position, so the same rules
        /// in another order, such as [A, B] against [B, A], count as changed.
        /// </summary>
        static bool AreExpansionRulesChanged(
           IList<ExpansionRule> oldExpansionRules,
           IList<ExpansionRule> newExpansionRules)
        {
            int numOldRules = oldExpansionRules == null ? 0 : oldExpansionRules.Count;
            int numNewRules = newExpansionRules == null ? 0 : newExpansionRules.Count;

            if(numOldRules != numNewRules)
                return true;

            for(int i = 0; i < numOldRules; i++)
            {
                ExpansionRule oldRule = oldExpansionRules[i];
                ExpansionRule newRule = newExpansionRules[i];

                if (oldRule.Branch != newRule.Branch)
                    return true;

                if (oldRule.TargetBranch != newRule.TargetBranch)
                    return true;

                if (oldRule.bIsUserDefined != newRule.bIsUserDefined)
                    return true;
            }
            
            return false;
        }
    }
}
