using System;
using System.Collections;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Works out the revision merges of a server-side merge: which source revision reached the
    /// destination for each item, and how. Source adds become Copied, source changes Replaced,
    /// solved file conflicts Merged, and moves and deletes keep their kind; items a solved
    /// conflict brings back after the destination deleted them become Added. Only operations the
    /// changed tree really carries are recorded. The destination revision of each entry is found
    /// at check-in.
    /// </summary>
    internal static class MergeToRevisionMergeCalculator
    {
        internal static MergeChange[] GetRevisionMerges(
            MergeTreeResult merges,
            IList solvedConflicts,
            MergeToChangedChecker changedChecker,
            MergeToRevisionTreeProvider treeProvider,
            DeletedTreeRestorer deletedRestorer)
        {
            RevisionMerges result = new RevisionMerges(changedChecker);

            List<DirectoryConflict> directoryConflicts = new List<DirectoryConflict>();
            List<IntermediateFileConflict> fileConflicts = new List<IntermediateFileConflict>();
            ClassifySolvedConflicts(solvedConflicts, directoryConflicts, fileConflicts);

            // Same order as the changed tree was built in, so the deleted restorer knows the
            // deletes of the conflicts before the plain changes are looked at.
            foreach (DirectoryConflict conflict in directoryConflicts)
                AddDirectoryConflict(conflict, result, treeProvider, deletedRestorer);

            if (merges != null)
                AddChanges(merges, result, deletedRestorer);

            foreach (IntermediateFileConflict fileConflict in fileConflicts)
                AddFileConflict(fileConflict, result);

            return result.ToArray();
        }

        static void ClassifySolvedConflicts(
            IList solvedConflicts,
            List<DirectoryConflict> directoryConflicts,
            List<IntermediateFileConflict> fileConflicts)
        {
            if (solvedConflicts == null)
                return;

            foreach (MergeConflict conflict in solvedConflicts)
            {
                IntermediateFileConflict fileConflict = conflict as IntermediateFileConflict;
                if (fileConflict != null)
                {
                    fileConflicts.Add(fileConflict);
                    continue;
                }

                DirectoryConflict directoryConflict = conflict as DirectoryConflict;
                if (directoryConflict != null)
                    directoryConflicts.Add(directoryConflict);
            }
        }

        static void AddDirectoryConflict(
            DirectoryConflict conflict,
            RevisionMerges result,
            MergeToRevisionTreeProvider treeProvider,
            DeletedTreeRestorer deletedRestorer)
        {
            // Keeping the destination brings nothing from the source.
            if (conflict.HasDestinationResolution())
                return;

            List<Difference> opsToApply = new List<Difference>();
            List<Difference> opsToUndo = new List<Difference>();

            MergeToDirectoryConflictOperations.CalculateDirectoryConflictOperations(
                conflict, deletedRestorer, opsToApply, opsToUndo);

            // Undoing a destination add, move or change takes nothing from the source; undoing a
            // destination delete brings the item back, unless the source's own operation on that
            // item is applied too and tells how it came back.
            HashSet<object> appliedItems = new HashSet<object>();
            foreach (Difference op in opsToApply)
            {
                if (op != null)
                    appliedItems.Add(op.ItemId);
            }

            foreach (Difference op in opsToUndo)
            {
                if (op == null || op.Status != Difference.DiffNodeStatus.Deleted)
                    continue;

                if (appliedItems.Contains(op.ItemId))
                    continue;

                AddRestored(op, result, treeProvider);
            }

            foreach (Difference op in opsToApply)
                AddApplied(op, result, deletedRestorer);
        }

        static void AddChanges(
            MergeTreeResult merges,
            RevisionMerges result,
            DeletedTreeRestorer deletedRestorer)
        {
            foreach (DiffChanged add in merges.AddsToApply)
                AddApplied(add, result, deletedRestorer);

            foreach (DiffMoved move in merges.MovesToApply)
                AddApplied(move, result, deletedRestorer);

            foreach (DiffChanged delete in merges.DeletesToApply)
                AddApplied(delete, result, deletedRestorer);

            foreach (FileConflict modifiedOnSource in merges.FilesModifiedOnSource)
            {
                // Shelve files reach the result as solved file conflicts once promoted.
                if (ShelveCopiedChecker.IsShelveCopiedFile(modifiedOnSource))
                    continue;

                AddApplied(modifiedOnSource.SrcDiff, result, deletedRestorer);
            }
        }

        static void AddFileConflict(IntermediateFileConflict fileConflict, RevisionMerges result)
        {
            Difference src = fileConflict.Src;
            if (src == null || src.RevInfo == null ||
                src.Status == Difference.DiffNodeStatus.Unchanged)
                return;

            RevisionInfo resultRevision = fileConflict.ResultRevision;

            // A result that is the destination revision itself leaves nothing new to link.
            if (resultRevision == null ||
                (fileConflict.Dst != null && fileConflict.Dst.RevInfo != null &&
                 resultRevision.Id == fileConflict.Dst.RevInfo.Id))
                return;

            if (ShelveCopiedChecker.IsPromotedShelveCopiedFile(fileConflict))
            {
                result.Add(src.RevInfo, MergeChangeType.Copied);
                return;
            }

            result.Add(src.RevInfo, MergeChangeType.Merged);
        }

        static void AddApplied(
            Difference op,
            RevisionMerges result,
            DeletedTreeRestorer deletedRestorer)
        {
            if (op == null || op.RevInfo == null || XlinkChecker.IsXlinkDiff(op))
                return;

            switch (op.Status)
            {
                case Difference.DiffNodeStatus.Added:
                    result.AddIfAdded(op.RevInfo, MergeChangeType.Copied);
                    return;

                case Difference.DiffNodeStatus.Changed:
                    // A protection change carries no revision from the source.
                    if (op.OnlyChangedItemFsProtection)
                        return;
                    result.AddIfReplaced(op.RevInfo, MergeChangeType.Replaced);
                    return;

                case Difference.DiffNodeStatus.Moved:
                    result.AddIfMoved(op.RevInfo, MergeChangeType.Moved);
                    return;

                case Difference.DiffNodeStatus.Deleted:
                    deletedRestorer.AddAppliedDeletedItem(op.ItemId);
                    result.AddIfDeleted(op.RevInfo, MergeChangeType.Deleted);
                    return;
            }
        }

        /// <summary>
        /// The restored item and the items under it that the changed tree adds again.
        /// </summary>
        static void AddRestored(
            Difference undoneDelete,
            RevisionMerges result,
            MergeToRevisionTreeProvider treeProvider)
        {
            RevisionInfo revInfo = undoneDelete.RevInfo;
            if (revInfo == null || XlinkChecker.IsXlinkDiff(undoneDelete))
                return;

            TreeNode restored = treeProvider.GetTreeForRevision(
                0, revInfo.RepId, revInfo.Id, revInfo.ItemId, Guid.Empty, null, null);

            if (restored == null)
            {
                result.AddIfAdded(revInfo, MergeChangeType.Added);
                return;
            }

            Stack<TreeNode> pending = new Stack<TreeNode>();
            pending.Push(restored);

            while (pending.Count > 0)
            {
                TreeNode node = pending.Pop();

                if (node.RevInfo != null && !(node is XlinkTreeNode))
                    result.AddIfAdded(node.RevInfo, MergeChangeType.Added);

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    pending.Push(child);
            }
        }

        /// <summary>
        /// The entries found so far, one per item and kind of change.
        /// </summary>
        class RevisionMerges
        {
            internal RevisionMerges(MergeToChangedChecker changedChecker)
            {
                mChangedChecker = changedChecker;
            }

            internal void AddIfAdded(RevisionInfo revInfo, MergeChangeType type)
            {
                if (mChangedChecker.IsAdded(revInfo.ItemId))
                    Add(revInfo, type);
            }

            internal void AddIfReplaced(RevisionInfo revInfo, MergeChangeType type)
            {
                if (mChangedChecker.IsReplaced(revInfo.ItemId))
                    Add(revInfo, type);
            }

            internal void AddIfMoved(RevisionInfo revInfo, MergeChangeType type)
            {
                if (mChangedChecker.IsMoved(revInfo.ItemId))
                    Add(revInfo, type);
            }

            internal void AddIfDeleted(RevisionInfo revInfo, MergeChangeType type)
            {
                if (mChangedChecker.IsDeleted(revInfo.ItemId))
                    Add(revInfo, type);
            }

            internal void Add(RevisionInfo revInfo, MergeChangeType type)
            {
                if (!mAdded.Add(new KeyValuePair<long, MergeChangeType>(revInfo.ItemId, type)))
                    return;

                mResult.Add(new MergeChange(revInfo.ItemId, revInfo.Id, type));
            }

            internal MergeChange[] ToArray()
            {
                return mResult.ToArray();
            }

            readonly MergeToChangedChecker mChangedChecker;
            readonly List<MergeChange> mResult = new List<MergeChange>();
            readonly HashSet<KeyValuePair<long, MergeChangeType>> mAdded =
                new HashSet<KeyValuePair<long, MergeChangeType>>();
        }
    }
}
