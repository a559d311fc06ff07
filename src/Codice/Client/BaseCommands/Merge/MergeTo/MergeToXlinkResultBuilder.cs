/*
 * Builds the resolved xlink diff for a writable xlink conflict in a merge-to. Expansion rules are
 * merged once from the conflict. They are then set on a clone of the xlink chosen as the starting
 * point: the destination xlink, the added source xlink, or the source's base xlink. The three
 * cases differ in status and in what is passed as the previous xlink.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using static Codice.CM.Common.Merge.Difference;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Merge.MergeTo
{
    internal static class MergeToXlinkResultBuilder
    {
        /// <summary>
        /// The result carries the merged expansion rules. Dst comes first, then an added source,
        /// then the source's base.
        /// </summary>
        internal static Codice.CM.Common.Merge.DiffXlinkChanged BuildResultXlinkDiff(
            RepositorySpec parentRepSpec,
            RepositorySpec xlinkRepSpec,
            string xlinkPath,
            BranchInfo parentBrInfo,
            WritableXlinkConflict conflict)
        {
            // The merge runs before any branch is chosen, so all three possible results carry this
            // same rule list.
            IList<ExpansionRule> expansionRules =
                ExpansionRulesMergeResolver.MergeExpansionRulesFromWritableXlinkConflict(
                    parentRepSpec,
                    xlinkRepSpec,
                    xlinkPath,
                    conflict,
                    parentBrInfo);

            // When a destination side exists, the source side is not consulted for the result.
            // Dst.Xlink serves as both the starting point and the previous xlink.
            if (conflict.Dst != null)
            {
                return new DiffXlinkChanged(
                    BuildXlinkResult(conflict.Dst.Xlink, expansionRules),
                    conflict.Dst.ItemFSProtection,
                    conflict.Dst.Path,
                    conflict.Dst.ParentItemId,
                    DiffNodeStatus.Changed,
                    conflict.Dst.Xlink,
                    conflict.Dst.BaseItemFSProtection);
            }

            // No Dst and no base means the xlink was added. It gets a fixed changeset GUID and
            // status Added with no previous xlink.
            if (conflict.Src.BaseXlink == null)
            {
                return new DiffXlinkChanged(
                    BuildXlinkZeroResult(conflict.Src.Xlink, expansionRules),
                    conflict.Src.ItemFSProtection,
                    conflict.Src.Path,
                    conflict.Src.ParentItemId,
                    DiffNodeStatus.Added);
            }

            // The source changed an existing xlink, so the result starts from its base xlink.
            // Src.Xlink is passed as the previous xlink, paired with the base protection.
            return new DiffXlinkChanged(
                    BuildXlinkResult(conflict.Src.BaseXlink, expansionRules),
                    conflict.Src.ItemFSProtection,
                    conflict.Src.Path,
                    conflict.Src.ParentItemId,
                    DiffNodeStatus.Changed,
                    conflict.Src.Xlink,
                    conflict.Src.BaseItemFSProtection);
        }

        /// <summary>
        /// The rules are set on the object returned by CloneXlink, not on parentXlink itself.
        /// </summary>
        static Xlink BuildXlinkResult(Xlink parentXlink, IList<ExpansionRule> expansionRules)
        {
            Xlink result = parentXlink.CloneXlink();
            result.ExpansionRules = expansionRules;
            return result;
        }

        static Xlink BuildXlinkZeroResult(Xlink srcXlink, IList<ExpansionRule> expansionRules)
        {
            Xlink result = srcXlink.CloneXlink();
            result.ExpansionRules = expansionRules;
            // Only the added case overwrites the changeset GUID; the other results keep the cloned
            // one.
            result.ChangesetGuid = new Guid("0497ef04-4c81-4090-8458-649885400c84");
            return result;
        }
    }
}
