/*
 * Applies one mount's checkin differences onto a workspace changed tree built against head, and
 * reports the differences that cannot be applied as conflicts. The static entry point builds a
 * per-mount applier. That applier orders the added, deleted and moved differences through
 * ComplexDependenciesChecker, passing itself so it can answer whether a move source lies under a
 * deleted folder, and then appends the changed differences. Each queued operation is tried through
 * its type's conflict checker and applied to mChgOps, and a failed operation is re-queued until a
 * full pass makes no progress; delayed operations get a second round. Whatever remains becomes
 * CheckinConflicts, one per item id, plus GluonFileConflicts for file content clashes.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Checkin.Partial;
using Codice.CM.Common.Checkin.Partial.ConflictCheckers;
using Codice.CM.Common.Checkin.Partial.TreeOperations;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Merge.Dependencies;
using Codice.CM.Common.Mount;
using Codice.CM.Common.Partial;
using Codice.CM.Common.Tree;
using Codice.LogWrapper;

namespace Codice.CM.Common.Checkin.Partial.DifferencesApplier
{
    public class MountDifferencesApplier<T> : ComplexDependenciesChecker.IDeletedSourceChecker
        where T : WorkspaceTreeChangedNode, new()
    {
        /// <summary>
        /// conflicts and fileConflicts are only appended to, never cleared. The elapsed time,
        /// measured with Environment.TickCount, is logged at debug level together with the mount's
        /// repository.
        /// </summary>
        public static void ApplyDifferences(CheckinDifferencesTree diffs,
            IList<CheckinConflict> conflicts,
            List<GluonFileConflict> fileConflicts,
            HeadNodeCachedFinder headFinder,
            IUpdateCiDataFsProtection updateCiFsProtection,
            WorkspaceChangedTreeOperations<T> chgOps,
            MountAddedDirsLoadedFromHead reusedDirs,
            bool bSkipWarnings,
            StringComparison nameComparison)
        {
            int start = Environment.TickCount;

            MountDifferencesApplier<T> applier = new MountDifferencesApplier<T>(
                diffs.Mount, headFinder,
                updateCiFsProtection, chgOps,
                reusedDirs, bSkipWarnings, nameComparison);

            applier.ApplyDifferences(diffs, conflicts, fileConflicts);

            mLog.DebugFormat(
                "Partial checkin: ApplyMountDifferences in {0} ms ({1})",
                Environment.TickCount - start, diffs.Mount.RepSpec);
        }

        /// <summary>
        /// A move counts as sourced under a deleted item only when that item is a directory and is
        /// either the move's source parent or an ancestor of it according to head.
        /// </summary>
        bool ComplexDependenciesChecker.IDeletedSourceChecker.IsSourceUnderDeleted(
            DiffMoved move, Difference deleted)
        {
            if (!deleted.IsDirectory)
                return false;

            if (move.SrcParentItemId.Equals(deleted.ItemId))
                return true;

            return mHeadFinder.IsItemUnderFolder(move.SrcParentItemId, deleted.ItemId);
        }

        MountDifferencesApplier(
            MountPointWithPath mount,
            HeadNodeCachedFinder headFinder,
            IUpdateCiDataFsProtection updateCiFsProtection,
            WorkspaceChangedTreeOperations<T> chgOps,
            MountAddedDirsLoadedFromHead reusedDirs,
            bool bSkipWarnings,
            StringComparison nameComparison)
        {
            mMount = mount;
            mHeadFinder = headFinder;
            mUpdateCiFsProtection = updateCiFsProtection;
            mChgOps = chgOps;
            mReusedDirs = reusedDirs;
            mPathResolver = new MergePathResolver(headFinder);
            mbSkipWarnings = bSkipWarnings;
            mNameComparison = nameComparison;
        }

        void ApplyDifferences(
            CheckinDifferencesTree diffs,
            IList<CheckinConflict> conflicts,
            List<GluonFileConflict> fileConflicts)
        {
            // The order matters: AddConflicts drains operations.Operations, so it must run after
            // both apply rounds and only sees what they left behind.
            DependenciesOperations operations = GetOperationsToApply(diffs);

            TryToApplyOperations(operations);

            AddConflicts(operations.Operations, conflicts, fileConflicts);
        }

        void TryToApplyOperations(DependenciesOperations ops)
        {
            // Delayed operations are queued behind whatever the first round left, so they are
            // tried only after the main operations have settled, and leftovers from the first
            // round get a second try with them.
            TryToApplyOperations(ops.Operations);

            foreach (Difference delayedOp in ops.DelayedOperations)
            {
                ops.Operations.Enqueue(delayedOp);
            }

            TryToApplyOperations(ops.Operations);
        }

        /// <summary>
        /// notApplied counts consecutive failures since the last success; once it equals the queue
        /// length, every remaining operation has failed in a row and the loop stops. Example: queue
        /// [A, B] where A needs B gives A fails (1), B applies (reset to 0), A applies, and the
        /// result is true. If neither can apply, the count goes 1, then 2, and the loop stops with
        /// both left queued.
        /// </summary>
        bool TryToApplyOperations(Queue<Difference> operations)
        {
            // iteration stops when notApplied == count
            int notApplied = 0;

            while (operations.Count > 0 && notApplied < operations.Count)
            {
                Difference operation = operations.Dequeue();

                if (TryApplyOperation(operation))
                {
                    notApplied = 0;
                    continue;
                }

                // operation not applied.
                // retry later as another operation that should be applied before could be in the queue
                notApplied++;
                operations.Enqueue(operation);
            }

            return operations.Count == 0;
        }

        /// <summary>
        /// Returns true once the operation is written to mChgOps and false when it should be
        /// retried later; an unknown operation type throws NotSupportedException.
        /// </summary>
        bool TryApplyOperation(Difference op)
        {
            OperationType opType = DifferenceClassifier.GetOperationType(op);

            switch (opType)
            {
                case OperationType.Added:
                    return TryApplyAdded(op);
                case OperationType.Changed:
                    return TryApplyChanged(op);
                case OperationType.ChangedFsProtection:
                    return TryApplyChangedFsProtection(mMount.Id, op, mHeadFinder, mUpdateCiFsProtection,
                        mChgOps, mPathResolver);
                case OperationType.Copied:
                    return TryApplyCopied(op);
                case OperationType.Deleted:
                    return TryApplyDeleted(op);
                case OperationType.Moved:
                    return TryApplyMoved((DiffMoved)op);
                case OperationType.Replaced:
                    return TryApplyReplaced(op);
                default:
                    throw new NotSupportedException(string.Format(
                        "The change {0} is not supported", opType));
            }
        }

        bool TryApplyAdded(Difference added)
        {
            AddedConflictChecker.ConflictType conflictType =
                AddedConflictChecker.GetConflictType(added, mHeadFinder, mNameComparison);

            // A missing parent means "not yet": returning false keeps the add queued in case a
            // later operation creates its parent.
            if (conflictType == AddedConflictChecker.ConflictType.MissingParent)
                return false;

            // With no clash, the node is added at the resolved path with the difference's
            // revision, and with its xlink when the difference is an xlink.
            if (conflictType == AddedConflictChecker.ConflictType.None)
            {
                Xlink xlink = null;

                if (added is DiffXlinkChanged)
                    xlink = ((DiffXlinkChanged)added).Xlink;

                mChgOps.AddNode(mPathResolver.GetDifferencePath(added), added.RevInfo, xlink);
                return true;
            }

            // Only PathInUse should reach this point; any other conflict type throws.
            if (conflictType != AddedConflictChecker.ConflictType.PathInUse)
                throw new NotSupportedException(
                    string.Format("Conflict type {0} not supported", conflictType));

            // Conflict (AddedPathInUse) - path already in use.
            // If the conflicting paths are directories
            // they probably were created in a GUI checkin loading partial data
            // that overlaps with changes don in a console checkin (partial or not).
            // In this case the paths are the same - check if one of them was just added
            if (!added.IsDirectory || added is DiffXlinkChanged)
                return false;

            TreeNode parent;
            if (!PathChecker.TryGetParent(added.ParentItemId, added.Path, mHeadFinder, out parent))
                return false; // the parent was not found

            // The existing child holding the name is reused instead of creating a new node: it is
            // recorded in mReusedDirs under the added item id, and only a structure node is
            // created at the path. A clash with a file or an xlink returns false and is later
            // reported as PathInUse.
            TreeNode clashDir = PathChecker.GetChildByName(parent, added.Path, mNameComparison);
            if (!clashDir.IsDirectory() || XlinkTreeNode.IsXlinkNode(clashDir))
                return false; // the clashed name corresponds to something different than a dir

            mReusedDirs.AddLoadedDirectoryFromHead(added.RevInfo.ItemId, clashDir);
            mChgOps.CreateStructureNode(mPathResolver.GetDifferencePath(added));
            return true;
        }

        bool TryApplyChanged(Difference changed)
        {
            // Any conflict found by ChangedConflictChecker leaves the change queued, and it ends
            // up reported by AddConflicts.
            if (ChangedConflictChecker.HasConflicts(changed, mHeadFinder))
                return false;

            if (!(changed is DiffXlinkChanged))
            {
                mChgOps.ChangeNode(mPathResolver.GetDifferencePath(changed));
                return true;
            }

            DiffXlinkChanged xlinkChanged = (DiffXlinkChanged)changed;

            // The node returned by ChangeNode holds the xlink currently in the changed tree. If
            // that xlink equals the incoming one, nothing more is done; if it still equals base,
            // the incoming xlink is taken; otherwise the target comes from the incoming xlink when
            // it moved from base, or else from the node.
            T node = mChgOps.ChangeNode(mPathResolver.GetDifferencePath(changed));
            if (!XlinkChangedChecker.IsChanged(node.Xlink, xlinkChanged.Xlink))
            {
                // the change was done while importing data from de server
                return true;
            }

            if (!XlinkChangedChecker.IsChanged(xlinkChanged.BaseXlink, node.Xlink))
            {
                // ws xlink was not changed. Use the one coming from gameui
                node.Xlink = xlinkChanged.Xlink;
                return true;
            }

            Xlink resultXlink = XlinkChangedChecker.IsTargetChanged(xlinkChanged.BaseXlink, xlinkChanged.Xlink) ?
                xlinkChanged.Xlink : node.Xlink;

            resultXlink = resultXlink.CloneXlink();
            // Expansion rules are merged using the base, incoming and current node xlinks as the
            // three inputs, with the mount's and the xlink's repositories as context.
            resultXlink.ExpansionRules = ExpansionRulesMergeResolver
                .MergeExpansionRulesFromGameUiCheckin(
                    mMount.RepSpec,
                    resultXlink.RepSpec,
                    changed.Path,
                    xlinkChanged.BaseXlink,
                    xlinkChanged.Xlink,
                    node.Xlink);

            node.Xlink = resultXlink;
            return true;
        }

        /// <summary>
        /// All state is passed in explicitly. MissingItem is retried later. AlreadyChanged counts
        /// as applied with no tree change. None only marks the node as changed.
        /// FsProtectionConflict also marks the node and merges base, head and workspace values,
        /// recording the result through updateCiFsProtection only when it differs from the
        /// workspace value.
        /// </summary>
        static bool TryApplyChangedFsProtection(
            MountPointId mountId,
            Difference changed,
            HeadNodeCachedFinder headFinder,
            IUpdateCiDataFsProtection updateCiFsProtection,
            WorkspaceChangedTreeOperations<T> chgTreeOperations,
            MergePathResolver pathResolver)
        {
            ChangedFsProtectionConflictChecker.ConflictType conflictType =
                ChangedFsProtectionConflictChecker.GetConflictType(changed, headFinder);

            if (conflictType == ChangedFsProtectionConflictChecker.ConflictType.MissingItem)
                return false;

            if (conflictType == ChangedFsProtectionConflictChecker.ConflictType.AlreadyChanged)
                return true;

            chgTreeOperations.ChangeNode(pathResolver.GetDifferencePath(changed));

            if (conflictType != ChangedFsProtectionConflictChecker.ConflictType.FsProtectionConflict)
                return true;

            int mergedFsProtection = MergeFsProtections.Merge(changed.BaseItemFSProtection,
                headFinder.GetItemNode(changed.ItemId, changed.Path).ItemFSProtection,
                changed.ItemFSProtection);

            if (mergedFsProtection != changed.ItemFSProtection)
                updateCiFsProtection.Update(mountId, changed.ItemId, mergedFsProtection);

            return true;
        }

        bool TryApplyCopied(Difference copied)
        {
            if (CopiedConflictChecker.HasConflicts(copied, mHeadFinder, mNameComparison))
                return false;

            mChgOps.CopyNode(mPathResolver.GetDifferencePath(copied), copied.RevInfo);
            return true;
        }

        bool TryApplyDeleted(Difference deleted)
        {
            if (DeletedConflictChecker.HasConflicts(
                deleted, mbSkipWarnings, mHeadFinder, mNameComparison))
                return false;

            mChgOps.DeleteNode(mPathResolver.GetDifferencePath(deleted));
            return true;
        }

        bool TryApplyMoved(DiffMoved moved)
        {
            if (MovedConflictChecker.HasConflicts(
                moved, mbSkipWarnings, mHeadFinder, mNameComparison))
                return false;

            mChgOps.MoveNode(
                mPathResolver.GetMovedSrcPath(moved),
                mPathResolver.GetMovedDstPath(moved));

            return true;
        }

        bool TryApplyReplaced(Difference replaced)
        {
            if (ReplacedConflictChecker.HasConflicts(replaced, mHeadFinder))
                return false;

            mChgOps.ReplaceNode(
                mPathResolver.GetDifferencePath(replaced), replaced.RevInfo);
            return true;
        }

        /// <summary>
        /// Drains the leftover queue and reports only the first operation per item id, so several
        /// stuck operations on one item produce a single conflict. A leftover operation whose
        /// checker returns no conflict throws NotSupportedException.
        /// </summary>
        void AddConflicts(Queue<Difference> notAppliedOperations,
            IList<CheckinConflict> conflicts,
            List<GluonFileConflict> fileConflicts)
        {
            System.Collections.Generic.HashSet<object> conflictedIds = new System.Collections.Generic.HashSet<object>();

            while (notAppliedOperations.Count > 0)
            {
                Difference operation = notAppliedOperations.Dequeue();

                if (conflictedIds.Contains(operation.ItemId))
                    continue;

                GluonFileConflict fileConflict;

                CheckinConflict conflict = GetConflict(operation, out fileConflict);
                if (conflict == null)
                {
                    throw new NotSupportedException(string.Format(
                        "A conflict should be found for {0} ({1}",
                        operation.Path, operation.Status));
                }

                conflictedIds.Add(operation.ItemId);

                if (fileConflict != null)
                    fileConflicts.Add(fileConflict);

                conflicts.Add(conflict);
            }
        }

        /// <summary>
        /// Uses the same dispatch as TryApplyOperation; only the Changed and Replaced checkers can
        /// set fileConflict.
        /// </summary>
        CheckinConflict GetConflict(Difference op, out GluonFileConflict fileConflict)
        {
            OperationType opType = DifferenceClassifier.GetOperationType(op);
            fileConflict = null;

            switch (opType)
            {
                case OperationType.Added:
                    return AddedConflictChecker.GetConflict(mMount, op, mHeadFinder, mNameComparison);
                case OperationType.Changed:
                    return ChangedConflictChecker.GetConflict(
                        mMount, op, mHeadFinder, out fileConflict);
                case OperationType.ChangedFsProtection:
                    return ChangedFsProtectionConflictChecker.GetConflict(mMount, op, mHeadFinder);
                case OperationType.Copied:
                    return CopiedConflictChecker.GetConflict(mMount, op, mHeadFinder, mNameComparison);
                case OperationType.Deleted:
                    return DeletedConflictChecker.GetConflict(mMount, op, mHeadFinder, mNameComparison);
                case OperationType.Moved:
                    return MovedConflictChecker.GetConflict(mMount, (DiffMoved)op, mHeadFinder, mNameComparison);
                case OperationType.Replaced:
                    return ReplacedConflictChecker.GetConflict(
                        mMount, op, mHeadFinder, out fileConflict);
                default:
                    throw new NotSupportedException(string.Format(
                        "The change {0} is not supported", opType));
            }
        }

        /// <summary>
        /// Changed differences go to the end of the main queue after the dependency-ordered
        /// operations, so in the first pass they are tried after those.
        /// </summary>
        DependenciesOperations GetOperationsToApply(CheckinDifferencesTree diffs)
        {
            DependenciesOperations ops = ComplexDependenciesChecker.ProcessComplexDependencies(
                diffs.Added, diffs.Deleted, diffs.Moved, this);

            foreach (Difference changed in diffs.Changed)
            {
                ops.Operations.Enqueue(changed);
            }

            return ops;
        }

        /// <summary>
        /// Every instance field below is assigned once in the constructor and shared by all the
        /// apply and conflict methods for this mount.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Checkin");

        readonly MergePathResolver mPathResolver;
        readonly HeadNodeCachedFinder mHeadFinder;
        readonly IUpdateCiDataFsProtection mUpdateCiFsProtection;
        readonly WorkspaceChangedTreeOperations<T> mChgOps;
        readonly MountPointWithPath mMount;
        readonly MountAddedDirsLoadedFromHead mReusedDirs;
        readonly bool mbSkipWarnings;
        readonly StringComparison mNameComparison;
    }
}
