/*
 * Holds a link record (identifier, name, root, target changeset, repository spec, two relative
 * flags and a writable flag) with an optional list of branch expansion rules, and decides whether
 * two such records differ. Copy and CloneXlink produce a deep copy: the destination gets its own
 * RepositorySpec and cloned rules. XlinkChangedChecker compares the scalar fields first, then
 * optionally the rules regardless of their order, then the repository name and server unless the
 * relative flags exempt them. Name and Root never take part in the comparison, so a change to only
 * those reports unchanged.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Common.Tree
{
    [Serializable]
    public class Xlink
    {
        public Guid GUID;
        public string Name;
        public string Root;
        public Guid ChangesetGuid;
        public RepositorySpec RepSpec;
        public bool Writable;
        public bool RelativeRepository;
        public bool RelativeServer;

        public IList<ExpansionRule> ExpansionRules;

        public void SetNewChangeset(Guid newCsetGuid)
        {
            ChangesetGuid = newCsetGuid;
        }

        /// <summary>
        /// Builds a plain Xlink and fills it through Copy, so the clone inherits Copy's rules,
        /// including the exception when RepSpec is null; being virtual, a subclass can override it.
        /// </summary>
        public virtual Xlink CloneXlink()
        {
            Xlink clone = new Xlink();
            Copy(clone);
            return clone;
        }

        /// <summary>
        /// Overwrites every field of dstXlink unconditionally except ExpansionRules, which it
        /// replaces only when this instance has a list.
        /// </summary>
        public void Copy(Xlink dstXlink)
        {
            // Copying onto itself does nothing.
            if (this == dstXlink)
                return;

            dstXlink.Writable = Writable;
            dstXlink.GUID = GUID;
            dstXlink.ChangesetGuid = ChangesetGuid;
            dstXlink.Name = Name;
            RepositorySpec repSpec = RepSpec;
            // Throws if RepSpec is null. The destination gets a new RepositorySpec instead of
            // sharing this one.
            dstXlink.RepSpec = RepositorySpec.BuildFromNameAndResolvedServer(
                repSpec.Name, repSpec.Server);
            dstXlink.Root = Root;
            dstXlink.RelativeRepository = RelativeRepository;
            dstXlink.RelativeServer = RelativeServer;

            // When this xlink has no rules, the destination keeps whatever rules it already had.
            if (ExpansionRules == null)
                return;

            // Each rule is cloned into a list presized to the source count, so later edits to the
            // destination's rules do not reach the source.
            dstXlink.ExpansionRules = new List<ExpansionRule>(ExpansionRules.Count);

            foreach (ExpansionRule expansionRule in ExpansionRules)
            {
                dstXlink.ExpansionRules.Add(expansionRule.Clone());
            }
        }

        public static readonly Guid PENDING_CHANGES_CSET = new Guid("E52F3789-370A-40AB-8E8B-82759D093EC3");
    }

    [Serializable]
    public class ExpansionRule
    {

        /// <summary>
        /// All three fields are Guid or bool values, so the clone shares no state with the
        /// original.
        /// </summary>
        public ExpansionRule Clone()
        {
            ExpansionRule clone = new ExpansionRule();

            clone.Branch       = Branch;
            clone.TargetBranch = TargetBranch;
            clone.bIsUserDefined = bIsUserDefined;

            return clone;
        }

        public Guid Branch;
        public Guid TargetBranch;
        public bool bIsUserDefined;
    }

    public static class XlinkChangedChecker
    {
        /// <summary>
        /// Ignores expansion rules.
        /// </summary>
        public static bool IsTargetChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, false);
        }

        /// <summary>
        /// Unlike IsTargetChanged, this also reports a difference in expansion rules.
        /// </summary>
        public static bool IsChanged(Xlink oldXlink, Xlink newXlink)
        {
            return IsChanged(oldXlink, newXlink, true);
        }

        static bool IsChanged(Xlink oldXlink, Xlink newXlink, bool bCheckRules)
        {
            // The same reference, or both null, counts as unchanged. Only one null counts as
            // changed.
            if (oldXlink == newXlink)
                return false;

            if (oldXlink == null || newXlink == null)
                return true;

            // Checks run from cheap value comparisons to costlier ones and stop at the first
            // difference found.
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

            // When bCheckRules is false, as with IsTargetChanged, the rule lists are never read.
            if (bCheckRules && AreExpansionRulesChanged(
                    oldXlink.ExpansionRules, newXlink.ExpansionRules))
                return true;

            // RepSpec is checked only after every other field matched; two null specs then count
            // as unchanged.
            if (oldXlink.RepSpec == null)
                return newXlink.RepSpec != null;

            if (newXlink.RepSpec == null)
                return true;

            // The flags are already known to be equal here. The repository name is ignored for
            // relative repositories and the server for relative servers.
            if (!oldXlink.RelativeRepository && 
                (oldXlink.RepSpec.Name != newXlink.RepSpec.Name))
                return true;

            // Server equality is decided by AreSameServer on the located instance, not by
            // comparing the strings here.
            if (!oldXlink.RelativeServer &&
                !ServerLocator.Get().AreSameServer(
                    oldXlink.RepSpec.Server, newXlink.RepSpec.Server))
                return true;

            return false;
        }

        static bool AreExpansionRulesChanged(
            IList<ExpansionRule> oldExpansionRules,
            IList<ExpansionRule> newExpansionRules)
        {
            // A null rule list and an empty one are treated alike.
            int oldRulesLength = oldExpansionRules == null ? 0 : oldExpansionRules.Count;
            int newRulesLength = newExpansionRules == null ? 0 : newExpansionRules.Count;

            if (oldRulesLength != newRulesLength)
                return true;

            if (oldRulesLength == 0)
                return false;

            // With exactly one rule on each side there is nothing to order, so the copies and the
            // sort are skipped.
            if (oldRulesLength == 1)
                return !AreSameRules(oldExpansionRules, newExpansionRules);

            // Rules are compared regardless of order by sorting copies, so [A, B] and [B, A] count
            // as unchanged. The inputs are not modified.
            ExpansionRuleComparer comparer = new ExpansionRuleComparer();

            List<ExpansionRule> sortedOldRules = new List<ExpansionRule>(oldExpansionRules);
            sortedOldRules.Sort(comparer);

            List<ExpansionRule> sortedNewRules = new List<ExpansionRule>(newExpansionRules);
            sortedNewRules.Sort(comparer);

            // Sorting by the same total order lines equal rules up at the same index: old
            // [(B2,T1,false),(B1,T1,true)] and new [(B1,T1,true),(B2,T1,false)] both become
            // [(B1,T1,true),(B2,T1,false)], so AreSameRules returns true and nothing is reported
            // as changed.
            return !AreSameRules(sortedOldRules, sortedNewRules);
        }

        static bool AreSameRules(
            IList<ExpansionRule> oldExpansionRules,
            IList<ExpansionRule> newExpansionRules)
        {
            // Iterates by the old list's count and indexes the new list with it; callers reach
            // here only after confirming both counts are equal.
            for (int i = 0; i < oldExpansionRules.Count; i++)
            {

                ExpansionRule oldExpansionRule = oldExpansionRules[i];
                ExpansionRule newExpansionRule = newExpansionRules[i];

                if (oldExpansionRule.Branch != newExpansionRule.Branch)
                    return false;

                if (oldExpansionRule.TargetBranch != newExpansionRule.TargetBranch)
                    return false;

                if (oldExpansionRule.bIsUserDefined != newExpansionRule.bIsUserDefined)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Orders by Branch, then TargetBranch, then bIsUserDefined with false first.
        /// </summary>
        class ExpansionRuleComparer : IComparer<ExpansionRule>
        {
            /// <summary>
            /// Returns 0 at once when both arguments are the same reference; otherwise the first
            /// differing field decides the order.
            /// </summary>
            int IComparer<ExpansionRule>.Compare(ExpansionRule x, ExpansionRule y)
            {
                if (x == y)
                    return 0;

                int test = x.Branch.CompareTo(y.Branch);

                if (test != 0)
                    return test;

                test = x.TargetBranch.CompareTo(y.TargetBranch);

                if (test != 0)
                    return test;

                return x.bIsUserDefined.CompareTo(y.bIsUserDefined);
            }
        }
    }
}
