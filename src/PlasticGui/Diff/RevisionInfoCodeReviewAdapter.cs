/*
 * Turns a list of client diffs into a DiffViewDifferencesSet for code review. From each diff,
 * merges whose source branch the resolver's permission-protected lookup returns no info for are
 * removed first. Diffs that still have related merges, unless merge tracking is skipped, are
 * routed by status to helpers that may mark entries as merge type and place them in per-link merge
 * groups. The rest go into the plain added, changed, deleted or moved lists. Copied-and-modified
 * additions are split into a copied entry and a changed entry, and after all diffs are added,
 * moved entries are reconciled with changed ones.
 */
using System.Collections.Generic;

using Codice.Client.Commands;
using Codice.Client.Common;
using Codice.CM.Common;
using Codice.CM.Common.Merge;

namespace PlasticGui.Diff
{
    public static class RevisionInfoCodeReviewAdapter
    {
        public static DiffViewDifferencesSet CalculateCodeReviewEntries(
            WorkspaceInfo wkInfo, List<ClientDiff> diffs,
            BranchResolver brResolver,
            bool skipMergeTracking)
        {
            DiffViewDifferencesSet result = new DiffViewDifferencesSet(wkInfo, brResolver);

            foreach (ClientDiff diff in diffs)
            {
                // Removes merges in place on the diff's own list, so the caller's diffs are
                // altered and HasRelatedMerges below is evaluated after filtering.
                if (diff.HasRelatedMerges())
                {
                    FilterRevisionMerges(diff.Mount.RepSpec, diff.ItemMerge.Merges, brResolver);
                }

                if (diff.HasRelatedMerges() && !skipMergeTracking)
                    AddMergedDiff(diff, result, brResolver);
                else
                    AddDiff(diff, result);
            }

            // Runs last because it scans every entry already added, including moved ones from this
            // loop.
            result.CalculateReplaceMoved();
            return result;
        }

        static void AddDiff(
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet)
        {
            DiffViewEntry entry = diffSet.CreateCodeReviewEntryFromDiff(diffNode.Mount, diffNode.Diff);

            // Statuses other than these four create an entry but add it to no list.
            switch (diffNode.Diff.Status)
            {
            case Difference.DiffNodeStatus.Changed:
                diffSet.AddChanged(entry);
                break;

            case Difference.DiffNodeStatus.Added:
                diffSet.AddAdded(entry);
                break;

            case Difference.DiffNodeStatus.Deleted:
                diffSet.AddDeleted(entry);
                break;

            case Difference.DiffNodeStatus.Moved:
                diffSet.AddMoved(entry);
                break;
            }
        }

        static void AddMergedDiff(
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet,
            BranchResolver brResolver)
        {
            // Only added, changed and deleted statuses are handled here; any other status adds
            // nothing to the set.
            switch (diffNode.Diff.Status)
            {
            case Difference.DiffNodeStatus.Added:
                AddAddedWithMerges(diffNode, diffSet, brResolver);
                break;

            case Difference.DiffNodeStatus.Changed:
                AddChangedWithMerges(diffNode, diffSet, brResolver);
                break;

            case Difference.DiffNodeStatus.Deleted:
                AddDeletedWithMerges(diffNode, diffSet, brResolver);
                break;
            }
        }

        static void AddDeletedWithMerges(
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet,
            BranchResolver brResolver)
        {
            // A deleted item with merges lands only in merge groups, not in the top-level Deleted
            // list.
            DiffViewEntry entry = diffSet.CreateCodeReviewEntryFromDiff(
                diffNode.Mount, diffNode.Diff);

            AddRevisionMerges(
                diffNode.ItemMerge.Merges, entry, diffSet, brResolver);
        }

        static void AddAddedWithMerges(
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet,
            BranchResolver brResolver)
        {
            // Three cases. Not copied is a plain addition; copied but unmodified on the branch
            // goes only to merge groups; copied and modified is split into two entries.
            if (!diffNode.ItemMerge.IsCopied)
            {
                DiffViewEntry entry = diffSet.CreateCodeReviewEntryFromDiff(
                    diffNode.Mount, diffNode.Diff);

                diffSet.AddAdded(entry);

                return;
            }

            if (!diffNode.ItemMerge.IsModifiedOnBranch)
            {
                DiffViewEntry entry = diffSet.CreateCodeReviewEntryFromDiff(
                    diffNode.Mount, diffNode.Diff);

                AddRevisionMerges(
                    diffNode.ItemMerge.Merges, entry, diffSet, brResolver);

                return;
            }

            SplitAndAddAsCopiedPlusChangedDifferences(diffNode, diffSet, brResolver);
        }

        static void AddChangedWithMerges(
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet,
            BranchResolver brResolver)
        {
            DiffViewEntry entry = diffSet.CreateCodeReviewEntryFromDiff(
                diffNode.Mount, diffNode.Diff);

            // A merged change goes both to the top-level Merged list and to each merge group, so
            // it appears several times in the raw list.
            if (diffNode.ItemMerge.IsMerged)
            {
                entry.Right.SetAsMergeType();
                diffSet.AddMerged(entry);
                AddRevisionMerges(
                    diffNode.ItemMerge.Merges, entry, diffSet, brResolver);

                return;
            }

            // Modified on the branch: marked as merge type and listed as changed, or as
            // protection-only if only protection differs, then also grouped by merge below.
            if (diffNode.ItemMerge.IsModifiedOnBranch)
            {
                entry.Right.SetAsMergeType();
                diffSet.AddChanged(entry);
            }

            // Reached for every non-merged change, so one that is not modified on the branch
            // exists only inside merge groups.
            AddRevisionMerges(diffNode.ItemMerge.Merges, entry, diffSet, brResolver);
        }

        static void SplitAndAddAsCopiedPlusChangedDifferences(
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet,
            BranchResolver brResolver)
        {
            // The copied entry pairs the copied revision with Unchanged status and is never put in
            // a top-level list; it only carries the Copied merges.
            DiffViewEntry copiedEntry = CreateCopiedEntry(
                diffNode.ItemMerge.CopiedRevision,
                diffNode,
                diffSet);

            // Built from the current revision, with the copied revision and the same protection
            // supplied as the second side.
            DiffViewEntry changedEntry = CreateChangeFromCopiedEntry(
                diffNode.ItemMerge.CopiedRevision,
                diffNode,
                diffSet);

            if (diffNode.ItemMerge.IsReplaced || diffNode.ItemMerge.IsMerged)
                changedEntry.Right.SetAsMergeType();

            diffSet.AddChanged(changedEntry);

            // Copied merges attach to the copied entry; every other type attaches to the changed
            // entry.
            foreach (RevisionMerge revMerge in diffNode.ItemMerge.Merges)
            {
                if (revMerge.Type == MergeChangeType.Copied)
                {
                    AddRevisionMerge(revMerge, copiedEntry, diffSet, brResolver);
                    continue;
                }

                AddRevisionMerge(revMerge, changedEntry, diffSet, brResolver);
            }
        }

        static void AddRevisionMerges(
            List<RevisionMerge> revisionMerges,
            DiffViewEntry entry,
            DiffViewDifferencesSet diffSet,
            BranchResolver brResolver)
        {
            foreach (RevisionMerge revisionMerge in revisionMerges)
            {
                AddRevisionMerge(revisionMerge, entry, diffSet, brResolver);
            }
        }

        static void AddRevisionMerge(
            RevisionMerge revisionMerge,
            DiffViewEntry entry,
            DiffViewDifferencesSet diffSet,
            BranchResolver brResolver)
        {
            // The link's source object is cast to ChangesetInfo, so an object of another type
            // throws InvalidCastException. Its branch id is then resolved to a branch name.
            string branchName = brResolver.GetBranchInfo(
                entry.RepSpec,
                ((ChangesetInfo)revisionMerge.Link.SourceObject).BranchId).Name;

            // A null or empty branch name skips this merge entirely.
            if (string.IsNullOrEmpty(branchName))
                return;

            // Types not listed are ignored. Copied and Added both file into the group's MergeAdded
            // list.
            switch (revisionMerge.Type)
            {
                case MergeChangeType.Copied:
                    diffSet.AddMergeAdded(revisionMerge.Link, entry, branchName);
                    break;
                case MergeChangeType.Replaced:
                    diffSet.AddMergeChanged(revisionMerge.Link, entry, branchName);
                    break;
                case MergeChangeType.Merged:
                    diffSet.AddMerged(revisionMerge.Link, entry, branchName);
                    break;
                case MergeChangeType.Moved:
                    diffSet.AddMergeMoved(revisionMerge.Link, entry, branchName);
                    break;
                case MergeChangeType.Deleted:
                    diffSet.AddMergeDeleted(revisionMerge.Link, entry, branchName);
                    break;
                case MergeChangeType.Added:
                    diffSet.AddMergeAdded(revisionMerge.Link, entry, branchName);
                    break;
            }
        }

        static DiffViewEntry CreateCopiedEntry(
            RevisionInfo copiedRev,
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet)
        {
            DiffChanged difference = new DiffChanged(
                copiedRev,
                diffNode.Diff.ItemFSProtection,
                diffNode.Diff.Path,
                diffNode.Diff.ParentItemId,
                Difference.DiffNodeStatus.Unchanged);

            return diffSet.CreateCodeReviewEntryFromDiff(diffNode.Mount, difference);
        }

        static DiffViewEntry CreateChangeFromCopiedEntry(
            RevisionInfo copiedRev,
            ClientDiff diffNode,
            DiffViewDifferencesSet diffSet)
        {
            DiffChanged difference = new DiffChanged(
                diffNode.Diff.RevInfo,
                diffNode.Diff.ItemFSProtection,
                diffNode.Diff.Path,
                diffNode.Diff.ParentItemId,
                Difference.DiffNodeStatus.Changed,
                copiedRev,
                diffNode.Diff.ItemFSProtection);

            return diffSet.CreateCodeReviewEntryFromDiff(diffNode.Mount, difference);
        }

        /// <summary>
        /// Mutates the given list rather than returning a filtered copy; null or empty lists are
        /// left alone.
        /// </summary>
        static void FilterRevisionMerges(RepositorySpec repSpec, List<RevisionMerge> revMerges, BranchResolver resolver)
        {
            if (revMerges == null)
                return;

            if (revMerges.Count == 0)
                return;

            // Walks backwards so RemoveAt shifts only items already visited. With three merges,
            // removing index 2 leaves indexes 1 and 0 in place.
            for (int i = revMerges.Count - 1; i >= 0; i--)
            {
                BranchInfo info = resolver.GetBranchInfoWithPermissionProtection(
                    repSpec, ((ChangesetInfo)revMerges[i].Link.SourceObject).BranchId);

                // A null result from the permission-protected lookup drops the merge, so it never
                // reaches the set.
                if (info == null)
                    revMerges.RemoveAt(i);
            }
        }
    }
}
