/*
 * Computes the directory-level merge result between a source and a destination changeset.
 * CalculateMerge loads the ancestor, source and destination trees in one batch keyed by changeset
 * id, lets a subclass choose the ancestor tree, and passes the trees to CalculateConflicts. That
 * method rebuilds the destination tree with working-copy changes, rebuilds both trees with
 * previously solved conflict resolutions, and then runs MergeTree.FindMerge over the three trees.
 * The raw result is then adjusted: solved conflicts go back into their typed lists,
 * path-in-conflict warnings drop conflicts that a rename already settles, and warnings on solved
 * items are removed. Tree loading goes through injectable providers with database-backed defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Subclasses supply only GetAncestorTree; the resolver passes itself to the tree builders as
    /// the revision provider they call back into.
    /// </summary>
    public abstract class MergeResolver : IMergeTreeRevisionProvider
    {
        /// <summary>
        /// Batch loader of changeset trees; GetTrees relies on the returned array being parallel to
        /// csIds, pairing trees[i] with csIds[i].
        /// </summary>
        public interface ITreeProvider
        {
            TreeNode[] GetTrees(uint orgId, RepId repId, long[] csIds, Guid trId, SEID user, string clientMachine);
        }

        /// <summary>
        /// A null provider falls back to the nested database-backed TreeProvider or a default
        /// TreeRevisionProvider, so tests can inject either one alone.
        /// </summary>
        protected MergeResolver(ITreeProvider treeProvider, ITreeRevisionProvider treeRevProvider)
        {
            mIdGenerator = new TreeIdsGenerator();
            mTreeProvider = treeProvider ?? new TreeProvider();
            mTreeRevProvider = treeRevProvider ?? new TreeRevisionProvider();
        }

        /// <summary>
        /// Fills info with the three trees and the conflict result; info.Result.AncestorCsetIds
        /// must already be set, because it drives both tree loading and ancestor selection.
        /// </summary>
        public void CalculateMerge(
            uint orgId,
            MergeSource mergeSource,
            CalculateMergeResult info,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            // Fetches ancestors, source and destination in a single provider call, so
            // GetAncestorTree and GetTree below only look trees up by changeset id.
            Dictionary<long, TreeNode> indexedTrees = GetMergeTrees(
                orgId, mergeSource.repInfo.Id,
                mergeSource.srcCsetId, mergeSource.dstCsetId,
                info.Result.AncestorCsetIds,
                trId, user, clientMachine);

            // The ancestor is resolved before SrcTree and DstTree are stored, so a subclass
            // override sees only the indexed trees and the MergeResult it may update.
            TreeNode ancestorTree = GetAncestorTree(
                orgId, mergeSource.repInfo,
                mergeSource.srcCsetId, mergeSource.dstCsetId,
                info.Result.AncestorCsetIds, info.Result,
                indexedTrees, trId, user, clientMachine);

            // GetTree yields null for an id that was not loaded, so SrcTree or DstTree can be null
            // here.
            info.SrcTree = GetTree(mergeSource.srcCsetId, indexedTrees);
            info.DstTree = GetTree(mergeSource.dstCsetId, indexedTrees);
            info.AncestorTree = ancestorTree;

            // The conflicts are computed from the trees just stored, plus the pending working-copy
            // changes and the conflicts the user already solved.
            info.Result.ResultConflicts = CalculateConflicts(
                orgId, mergeSource.repInfo, mergeSource.dstCsetId,
                ancestorTree, info.SrcTree, info.DstTree,
                mergeSource.wkChanges,
                mergeSource.PreviousSolvedConflicts,
                mergeSource.mergeOptions,
                trId, user, clientMachine);
        }

        /// <summary>
        /// Builds adjusted source and destination trees, runs the three-way comparison and
        /// post-processes its result; returns null when FindMerge produces no result.
        /// </summary>
        public MergeTreeResult CalculateConflicts(
            uint orgId,
            RepositoryInfo repInfo,
            long dstCsetId,
            TreeNode ancestorTree,
            TreeNode srcTree, TreeNode dstTree,
            ChangedNode wkChanges,
            MergeConflictArray previousSolvedConflicts,
            MergeOptions mergeOptions,
            Guid trId, SEID user, string clientMachine)
        {
            // Environment.TickCount is in milliseconds; the difference is only used in the timing
            // debug message.
            int t0 = Environment.TickCount;

            // The destination builder always exists, even with nothing to apply, because
            // AdjustResult below reads its add and move dependencies unconditionally.
            MergeDstTreeBuilder dstTreeBuilder = GetDstTreeBuilder(
                ancestorTree, srcTree, dstTree, previousSolvedConflicts);

            // With local changes or solved conflicts, the destination tree is replaced by the
            // builder's changeable tree before anything edits it. ApplyLocalChanges repeats that
            // call when local changes exist.
            if (HasLocalChanges(wkChanges) || HasSolvedConflicts(previousSolvedConflicts))
                dstTree = dstTreeBuilder.BuildTreeToChange(dstTree);

            // Returns dstTree unchanged when wkChanges is null; otherwise the local changes are
            // applied to the rebuilt tree.
            dstTree = ApplyLocalChanges(
                repInfo, dstCsetId, dstTree, wkChanges, mergeOptions, dstTreeBuilder);

            // Null when there are no solved conflicts; ApplyConflictsResolutionsOnSrc returns
            // before touching it in that case.
            MergeSrcTreeBuilder srcTreeBuilder = GetSrcTreeBuilder(
                ancestorTree, srcTree, dstTree, previousSolvedConflicts);

            srcTree = ApplyConflictsResolutionsOnSrc(
                orgId, srcTree, previousSolvedConflicts, srcTreeBuilder,
                trId, user, clientMachine);

            dstTree = ApplyConflictsResolutionsOnDst(
                orgId, dstTree, previousSolvedConflicts, dstTreeBuilder,
                trId, user, clientMachine);

            // Three-way comparison of the adjusted trees; everything after this only reshapes
            // mergeTree.Result.
            MergeTree mergeTree = new MergeTree();
            mergeTree.FindMerge(ancestorTree, srcTree, dstTree);

            // A null result skips both AdjustResult and the timing log.
            if (mergeTree.Result == null)
                return mergeTree.Result;

            // Null warning sets are accepted by AdjustResult, which skips the path-in-conflict
            // steps for that side.
            AdjustResult(
                mergeTree.Result,
                dstTreeBuilder.GetAddDependencies(),
                dstTreeBuilder.GetMoveDependencies(),
                srcTreeBuilder == null ? null : srcTreeBuilder.PathInConflictWarnings,
                dstTreeBuilder == null ? null : dstTreeBuilder.PathInConflictWarnings,
                srcTree,
                dstTree,
                previousSolvedConflicts);

            mLog.DebugFormat(
                "Total calculate conflicts time {0} ms",
                Environment.TickCount - t0);

            return mergeTree.Result;
        }

        /// <summary>
        /// Loads the tree for revId through the revision provider; itemId does not take part in the
        /// lookup. A missing tree raises CmException with REV_NOT_FOUND_IN_REP, the revision and
        /// the repository.
        /// </summary>
        public virtual TreeNode GetTreeForRevision(
            uint orgId,
            RepId repId,
            long revId,
            long itemId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            TreeNode result = mTreeRevProvider.GetTreeForRevision(
                orgId, repId, revId, trId, user, clientMachine);

            if (result == null)
                throw new CmException("REV_NOT_FOUND_IN_REP", revId, repId);

            return result;
        }

        /// <summary>
        /// Chooses or builds the ancestor tree from the ancestor changesets; the trees already
        /// fetched are in indexedTrees, and mergeResult is passed so an implementation can record
        /// details on it.
        /// </summary>
        protected abstract TreeNode GetAncestorTree(
            uint orgId,
            RepositoryInfo repInfo,
            long srcCsetId, long dstCsetId,
            long[] ancestorCsetIds,
            MergeResult mergeResult,
            Dictionary<long, TreeNode> indexedTrees,
            Guid trId, SEID user, string clientMachine);

        /// <summary>
        /// Plain lookup that maps a missing changeset id to null instead of throwing
        /// KeyNotFoundException.
        /// </summary>
        protected static TreeNode GetTree(
            long csetId,
            Dictionary<long, TreeNode> indexedTrees)
        {
            TreeNode result;
            if (indexedTrees.TryGetValue(csetId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// Step order matters. Solved conflicts are re-added first, so the path-in-conflict passes
        /// that follow may also remove a solved conflict that a rename covers. Warnings are
        /// filtered against the solved conflicts last. Virtual so a subclass can extend the
        /// post-processing.
        /// </summary>
        protected virtual void AdjustResult(
            MergeTreeResult result,
            List<DiffChanged> addDependencies,
            List<DiffMoved> moveDependencies,
            PathInConflictWarnings srcPathInConflictWarnings,
            PathInConflictWarnings dstPathInConflictWarnings,
            TreeNode srcTree,
            TreeNode dstTree,
            MergeConflictArray previousSolvedConflicts)
        {
            // Every solved DirectoryConflict is put back into the list matching its type,
            // replacing the equal conflict FindMerge reported.
            AddSolvedConflictsToResult(result, previousSolvedConflicts);

            // Additions and moves the destination builder had to apply are exposed on the result
            // as dependencies.
            AddDstAddToApply(addDependencies, result.AddDependencies);
            AddDstMovesToApply(moveDependencies, result.MoveDependencies);

            // Source warnings only drop conflicts. Destination warnings also queue the freed
            // source change as a plain delete, move or add.
            ResolveConflictsWithSrcPathInConflict(
                srcPathInConflictWarnings, result);

            ResolveConflictsWithDstPathInConflict(
                dstPathInConflictWarnings, result);

            // Both sides' warnings are kept on the result even after the conflicts they settled
            // are removed.
            AddPathInConflictWarnings(
                srcPathInConflictWarnings, result.PathInConflicWarnings);

            AddPathInConflictWarnings(
                dstPathInConflictWarnings, result.PathInConflicWarnings);

            FilterWarningsFromResolvedConflicts(result, previousSolvedConflicts);

            // Runs after filtering so a writable xlink conflict added here is never a target of
            // the warning removal.
            AddXlinkWritableConflictsForSolvedConflicts(result, previousSolvedConflicts);
        }

        /// <summary>
        /// Builds the id list in the order ancestors, source, destination and loads them all at
        /// once. Example: ancestors [10, 12], source 20, destination 25 gives [10, 12, 20, 25]. A
        /// null ancestor array loads only source and destination.
        /// </summary>
        protected Dictionary<long, TreeNode> GetMergeTrees(
            uint orgId,
            RepId repId,
            long srcCsetId,
            long dstCsetId,
            long[] ancestorCsetIds,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            List<long> csetIds = new List<long>();

            if (ancestorCsetIds != null)
                csetIds.AddRange(ancestorCsetIds);

            csetIds.Add(srcCsetId);
            csetIds.Add(dstCsetId);

            return GetTrees(orgId, repId, csetIds.ToArray(), trId, user, clientMachine);
        }

        /// <summary>
        /// Maps each requested changeset id to the tree at the same position in the provider's
        /// answer; a repeated id keeps the tree of its last position.
        /// </summary>
        protected Dictionary<long, TreeNode> GetTrees(
            uint orgId,
            RepId repId,
            long[] csets,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            int t0 = Environment.TickCount;

            TreeNode[] trees = mTreeProvider.GetTrees(
                orgId, repId, csets, trId, user, clientMachine);

            // Sized to the request, since each id produces at most one entry.
            Dictionary<long, TreeNode> result = new Dictionary<long, TreeNode>(
                csets.Length);

            for (int i = 0; i < csets.Length; i++)
            {
                result[csets[i]] = trees[i];
            }

            // Without debug logging the method returns before spending time joining the ids for
            // the message.
            if (!mLog.IsDebugEnabled())
                return result;

            int t1 = Environment.TickCount - t0;

            mLog.DebugFormat(
                "Merge get trees for csets {0} at repository {1}: {2} ms",
                JoinCsets(",", csets), repId, t1);

            return result;
        }

        /// <summary>
        /// Converts each id with ToString and joins them for the debug message; an empty list
        /// yields an empty string.
        /// </summary>
        protected static string JoinCsets(string separator, IList<long> csets)
        {
            string[] chsetsStr = new string[csets.Count];

            for (int i = 0; i < csets.Count; i++)
            {
                chsetsStr[i] = csets[i].ToString();
            }

            return string.Join(",", chsetsStr);
        }

        /// <summary>
        /// Any non-null change set counts, even one that describes no change.
        /// </summary>
        private static bool HasLocalChanges(ChangedNode wkChanges)
        {
            return wkChanges != null;
        }

        /// <summary>
        /// Null and empty arrays both mean nothing was solved.
        /// </summary>
        private static bool HasSolvedConflicts(MergeConflictArray previousSolvedConflicts)
        {
            return previousSolvedConflicts != null && previousSolvedConflicts.Count > 0;
        }

        /// <summary>
        /// Restorers are enabled only when solved conflicts exist. Missing nodes are restored from
        /// the ancestor and the source, deleted nodes from the destination tree itself, mirroring
        /// GetSrcTreeBuilder.
        /// </summary>
        private MergeDstTreeBuilder GetDstTreeBuilder(
            TreeNode ancestorTree,
            TreeNode srcTree,
            TreeNode dstTree,
            MergeConflictArray previousSolvedConflicts)
        {
            MergeDstTreeBuilder result = new MergeDstTreeBuilder(this);

            if (!HasSolvedConflicts(previousSolvedConflicts))
                return result;

            result.EnableMissingNodeRestorer(ancestorTree, srcTree);
            result.EnableMovedNodeFinder(ancestorTree);
            result.EnableDeletedRestorer(dstTree);

            return result;
        }

        /// <summary>
        /// Mirror of GetDstTreeBuilder with source and destination swapped: missing nodes come from
        /// the ancestor and the destination, deleted ones from the source.
        /// </summary>
        private MergeSrcTreeBuilder GetSrcTreeBuilder(
            TreeNode ancestorTree,
            TreeNode srcTree,
            TreeNode dstTree,
            MergeConflictArray previousSolvedConflicts)
        {
            if (!HasSolvedConflicts(previousSolvedConflicts))
                return null;

            MergeSrcTreeBuilder result = new MergeSrcTreeBuilder(this);

            result.EnableMissingNodeRestorer(ancestorTree, dstTree);
            result.EnableMovedNodeFinder(ancestorTree);
            result.EnableDeletedRestorer(srcTree);

            return result;
        }

        /// <summary>
        /// Returns dstTree as given when wkChanges is null. Otherwise it applies the working-copy
        /// changes to a changeable tree and returns that tree.
        /// </summary>
        private static TreeNode ApplyLocalChanges(
            RepositoryInfo repInfo,
            long dstCsetId,
            TreeNode dstTree,
            ChangedNode wkChanges,
            MergeOptions mergeOptions,
            MergeDstTreeBuilder dstBuilder)
        {
            if (!HasLocalChanges(wkChanges))
                return dstTree;

            dstTree = dstBuilder.BuildTreeToChange(dstTree);

            try
            {
                dstBuilder.ApplyChanges(dstTree, wkChanges);
                return dstTree;
            }
            catch (System.Exception ex)
            {
                // Without UseSecuredTrees the original exception is rethrown with its stack
                // intact. With it, the failure is logged and replaced by a CmException with
                // PRUNED_MERGE_LOCAL_CHGS_CANNOT_BE_APPLIED.
                if (!MergeOptionsChecker.IsOptionSet(mergeOptions, MergeOptions.UseSecuredTrees))
                    throw;

                // The error log carries only the message; the debug log adds the changeset,
                // repository name and stack trace.
                mLog.ErrorFormat(
                    "The local changes cannot be applied, due presumably to the security permissions. " +
                    "Error: {0}", ex.Message);
                mLog.DebugFormat(
                    "The local changes cannot be applied on destination tree {0}@{1}, " +
                    "due presumably to the security permissions. Error: {2}{3}{4}",
                    dstCsetId, repInfo.Name, ex.Message, System.Environment.NewLine, ex.StackTrace);
                throw new CmException("PRUNED_MERGE_LOCAL_CHGS_CANNOT_BE_APPLIED");
            }
        }

        /// <summary>
        /// Edits dstTree in place and returns the same reference. It does not call
        /// BuildTreeToChange, because CalculateConflicts already did so whenever solved conflicts
        /// exist.
        /// </summary>
        private static TreeNode ApplyConflictsResolutionsOnDst(
            uint orgId,
            TreeNode dstTree,
            MergeConflictArray previousSolvedConflicts,
            MergeDstTreeBuilder dstBuilder,
            Guid trId, SEID user, string clientMachine)
        {
            if (!HasSolvedConflicts(previousSolvedConflicts))
                return dstTree;

            dstBuilder.ApplyConflicts(orgId, dstTree, previousSolvedConflicts,
                trId, user, clientMachine);

            return dstTree;
        }

        /// <summary>
        /// Unlike the destination side, this builds the changeable source tree here before applying
        /// the resolutions, and returns that new tree.
        /// </summary>
        private static TreeNode ApplyConflictsResolutionsOnSrc(
            uint orgId,
            TreeNode srcTree,
            MergeConflictArray previousSolvedConflicts,
            MergeSrcTreeBuilder srcBuilder,
            Guid trId, SEID user, string clientMachine)
        {
            if (!HasSolvedConflicts(previousSolvedConflicts))
                return srcTree;

            srcTree = srcBuilder.BuildTreeToChange(srcTree);
            srcBuilder.ApplyConflicts(orgId, srcTree, previousSolvedConflicts,
                trId, user, clientMachine);

            return srcTree;
        }

        /// <summary>
        /// Appends the builder's additions to the result list in their order; a null or empty input
        /// changes nothing.
        /// </summary>
        private static void AddDstAddToApply(
            List<DiffChanged> dstAdds,
            List<DiffChanged> addDependencies)
        {
            if (dstAdds == null || dstAdds.Count == 0)
                return;

            foreach (DiffChanged dstAdd in dstAdds)
            {
                addDependencies.Add(dstAdd);
            }
        }

        /// <summary>
        /// Same as AddDstAddToApply for move dependencies.
        /// </summary>
        private static void AddDstMovesToApply(
            List<DiffMoved> dstMoves,
            List<DiffMoved> moveDependencies)
        {
            if (dstMoves == null || dstMoves.Count == 0)
                return;

            foreach (DiffMoved dstMove in dstMoves)
            {
                moveDependencies.Add(dstMove);
            }
        }

        /// <summary>
        /// Skips null or empty warning sets; otherwise it copies them into the result's untyped
        /// warning list.
        /// </summary>
        private static void AddPathInConflictWarnings(
            PathInConflictWarnings warnings,
            ArrayList resultPathInConflictWarnings)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            warnings.CopyTo(resultPathInConflictWarnings);
        }

        /// <summary>
        /// Processing stops at the first entry that is not a DirectoryConflict. A conflict type
        /// that maps to no result list is logged and skipped.
        /// </summary>
        private static void AddSolvedConflictsToResult(
            MergeTreeResult mergeTreeResult,
            MergeConflictArray previousSolvedConflicts)
        {
            if (previousSolvedConflicts == null)
                return;

            for (int i = 0; i < previousSolvedConflicts.Count; i++)
            {
                DirectoryConflict conflict = previousSolvedConflicts[i] as DirectoryConflict;

                if (conflict == null)
                    return;

                MergeConflictArray solvedCflts = GetSolvedConflictList(
                    conflict, mergeTreeResult);

                if (solvedCflts == null)
                {
                    mLog.ErrorFormat(
                        "The list for conflict 'Type:{0}-Src:-Dst:' is not found",
                        conflict.GetType(), conflict.SrcDiff.Path, conflict.DstDiff.Path);
                    continue;
                }

                IncludeSolvedConflict(conflict, solvedCflts);
            }
        }

        /// <summary>
        /// For each solved conflict whose source is a writable xlink left unresolved on the
        /// destination side, it adds a WritableXlinkConflict with a null second argument. An xlink
        /// whose GUID is already listed is skipped, so each xlink appears once. Stops at the first
        /// entry that is not a DirectoryConflict.
        /// </summary>
        private static void AddXlinkWritableConflictsForSolvedConflicts(
            MergeTreeResult result,
            MergeConflictArray previousSolvedConflicts)
        {
            if (previousSolvedConflicts == null)
                return;

            for (int i = 0; i < previousSolvedConflicts.Count; i++)
            {
                DirectoryConflict conflict = previousSolvedConflicts[i] as DirectoryConflict;

                if (conflict == null)
                    return;

                if (NeedsExplodeXlinkChanges(conflict))
                {
                    DiffXlinkChanged xlinkDiff = (DiffXlinkChanged)conflict.SrcDiff;

                    if (ContainsXlinkConflict(xlinkDiff, result.WritableXlinkConflicts))
                        continue;

                    result.WritableXlinkConflicts.Add(new WritableXlinkConflict(xlinkDiff, null));
                }
            }
        }

        /// <summary>
        /// True only when the conflict has no destination resolution, is not itself a writable
        /// xlink conflict, and its source diff is a writable xlink that is Unchanged or Changed.
        /// Example: a writable xlink diff with status Moved returns false.
        /// </summary>
        private static bool NeedsExplodeXlinkChanges(DirectoryConflict conflict)
        {
            if (conflict.HasDestinationResolution())
                return false;

            if (conflict is WritableXlinkConflict)
                return false;

            DiffXlinkChanged srcDiff = conflict.SrcDiff as DiffXlinkChanged;

            if (srcDiff == null)
                return false;

            if (!srcDiff.Xlink.Writable)
                return false;

            Difference.DiffNodeStatus nodeStatus = srcDiff.Status;
            
            return nodeStatus == Difference.DiffNodeStatus.Unchanged ||
                   nodeStatus == Difference.DiffNodeStatus.Changed;
        }

        /// <summary>
        /// Xlinks are matched by GUID, not by diff reference, so two diffs for the same xlink count
        /// as one.
        /// </summary>
        private static bool ContainsXlinkConflict(
            DiffXlinkChanged xlinkSrcDiff,
            MergeConflictArray writableXlinksConflicts)
        {
            foreach (WritableXlinkConflict xlinkConflict in writableXlinksConflicts)
            {
                if (xlinkConflict.Src.Xlink.GUID == xlinkSrcDiff.Xlink.GUID)
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// Picks the result list a solved conflict belongs in. For paired kinds the source diff
        /// status decides the direction: a Moved source selects the Move… list, any other status
        /// selects the mirrored list. Change/delete switches on a Deleted source instead. Returns
        /// null for an unlisted type.
        /// </summary>
        private static MergeConflictArray GetSolvedConflictList(
            DirectoryConflict conflict,
            MergeTreeResult mergeTreeResult)
        {
            if (conflict is DivergentMoveConflict)
                return mergeTreeResult.DivergentMoveConflicts;

            if (conflict is CycleMoveConflict)
                return mergeTreeResult.CyleMoveConflicts;

            // Order: First EvilTwin, after AddMove
            // Reason: EvilTwinConflict is inherited from AddMoveConflict
            if (conflict is EvilTwinConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MovedEvilTwins;

                return mergeTreeResult.EvilTwins;
            }

            if (conflict is AddMoveConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MoveAddConflicts;

                return mergeTreeResult.AddMoveConflicts;
            }

            // Order: First MoveSource, after MoveDelete
            // Reason: MoveSourceDeleteConflict is inherited from MoveDeleteConflict
            if (conflict is MoveSourceDeleteConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MoveSourceDeleteConflicts;

                return mergeTreeResult.DeleteMoveSourceConflicts;
            }

            if (conflict is MoveDeleteConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Moved)
                    return mergeTreeResult.MoveDeleteConflicts;

                return mergeTreeResult.DeleteMoveConflicts;
            }

            if (conflict is LoadedTwiceConflict)
                return mergeTreeResult.LoadedTwiceConflicts;

            if (conflict is ChangeDeleteConflict)
            {
                if (conflict.SrcDiff.Status == Difference.DiffNodeStatus.Deleted)
                    return mergeTreeResult.DeleteChangeConflicts;

                return mergeTreeResult.ChangeDeleteConflicts;
            }

            if (conflict is ReadonlyXlinkConflict)
                return mergeTreeResult.ReadonlyXlinkConflicts;

            if (conflict is WritableXlinkConflict)
                return mergeTreeResult.WritableXlinkConflicts;

            return null;
        }

        /// <summary>
        /// Removes discarded-operation warnings whose item is the source or destination item of a
        /// solved conflict. Writable xlink conflicts keep their warnings. Stops at the first entry
        /// that is not a DirectoryConflict.
        /// </summary>
        private static void FilterWarningsFromResolvedConflicts(
            MergeTreeResult result,
            MergeConflictArray previousSolvedConflicts)
        {
            if (previousSolvedConflicts == null)
                return;

            for (int i = 0; i < previousSolvedConflicts.Count; i++)
            {
                DirectoryConflict conflict = previousSolvedConflicts[i] as DirectoryConflict;
                if (conflict == null)
                    return;

                if (conflict is WritableXlinkConflict)
                    continue;

                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedAddsWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedMovesWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedDeletesWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedChangedsWarnings);
                RemoveSolvedConflictFromWarningList(conflict, result.DiscardedFSProtectionsWarnings);
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an index not yet visited. Ids are compared with
        /// Equals, so boxed values match by value, not by reference.
        /// </summary>
        private static void RemoveSolvedConflictFromWarningList<T>(
            DirectoryConflict conflict,
            List<T> warnings) where T : Difference
        {
            for (int i = warnings.Count - 1; i >= 0; i--)
            {
                object warningItemId = warnings[i].ItemId;

                if (warningItemId.Equals(conflict.SrcDiff.ItemId) ||
                    warningItemId.Equals(conflict.DstDiff.ItemId))
                {
                    warnings.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The first entry equal to the solved conflict, as its Equals decides, is overwritten by
        /// the solved instance; when none matches, the conflict is appended.
        /// </summary>
        private static void IncludeSolvedConflict(
            DirectoryConflict conflict,
            MergeConflictArray conflictList)
        {
            for (int i = 0; i < conflictList.Count; i++)
            {
                if (conflict.Equals(conflictList[i]))
                {
                    conflictList[i] = conflict;
                    return;
                }
            }

            conflictList.Add(conflict);
        }

        /// <summary>
        /// Drops source-side conflicts that a path-in-conflict warning already settles: a source
        /// move that only renames an item to the warning's new name, or, for divergent moves and
        /// loaded-twice items, a source placed beside the destination under the protected name.
        /// Each list is walked backwards for safe removal.
        /// </summary>
        static void ResolveConflictsWithSrcPathInConflict(
            PathInConflictWarnings warnings,
            MergeTreeResult result)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            // Indexed by item id so each conflict needs one dictionary lookup instead of a scan of
            // the warnings.
            Dictionary<object, PathInConflictWarning> warningsByItem =
                warnings.GetPathInConflictWarningsByItemId();

            for (int i = result.MoveDeleteConflicts.Count - 1; i >= 0; i--)
            {
                MoveDeleteConflict mvdlConflict = result.MoveDeleteConflicts[i] as MoveDeleteConflict;

                if (IsPathInConflicMove(mvdlConflict.SrcDiff as DiffMoved, warningsByItem))
                    result.MoveDeleteConflicts.RemoveAt(i);
            }

            for (int i = result.MoveSourceDeleteConflicts.Count - 1; i >= 0; i--)
            {
                MoveSourceDeleteConflict mvsdlConflict = result.MoveSourceDeleteConflicts[i] as MoveSourceDeleteConflict;

                if (IsPathInConflicMove(mvsdlConflict.SrcDiff as DiffMoved, warningsByItem))
                    result.MoveSourceDeleteConflicts.RemoveAt(i);
            }

            for (int i = result.MovedEvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict evilTwinConflict = result.MovedEvilTwins[i] as EvilTwinConflict;

                if (IsPathInConflicMove(evilTwinConflict.SrcDiff as DiffMoved, warningsByItem))
                    result.MovedEvilTwins.RemoveAt(i);
            }

            for (int i = result.DivergentMoveConflicts.Count - 1; i >= 0; i--)
            {
                DivergentMoveConflict dmcConflict = result.DivergentMoveConflicts[i] as DivergentMoveConflict;

                // The argument order puts the source as the checked diff, so the warning must
                // belong to the source item.
                if (IsPathInConflicMove(dmcConflict.SrcDiff as DiffMoved, warningsByItem) ||
                    IsSameLocationWithPathProtection(dmcConflict.Dst, dmcConflict.Src, warningsByItem))
                    result.DivergentMoveConflicts.RemoveAt(i);
            }

            for (int i = result.LoadedTwiceConflicts.Count - 1; i >= 0; i--)
            {
                LoadedTwiceConflict loadedTwiceCflt = result.LoadedTwiceConflicts[i] as LoadedTwiceConflict;

                if (IsSameLocationWithPathProtection(loadedTwiceCflt.Dst, loadedTwiceCflt.Src, warningsByItem))
                    result.LoadedTwiceConflicts.RemoveAt(i);
            }
        }

        /// <summary>
        /// Destination-side counterpart of ResolveConflictsWithSrcPathInConflict, checking
        /// destination diffs. After removing a conflict it queues the source change as a plain
        /// delete, move or add to apply, unless that change is still part of another conflict.
        /// </summary>
        static void ResolveConflictsWithDstPathInConflict(
            PathInConflictWarnings warnings,
            MergeTreeResult result)
        {
            if (warnings == null || warnings.IsEmpty())
                return;

            Dictionary<object, PathInConflictWarning> warningsByItem =
                warnings.GetPathInConflictWarningsByItemId();

            for (int i = result.DeleteMoveConflicts.Count - 1; i >= 0; i--)
            {
                MoveDeleteConflict dlmvConflict = result.DeleteMoveConflicts[i] as MoveDeleteConflict;

                if (IsPathInConflicMove(dlmvConflict.DstDiff as DiffMoved, warningsByItem))
                {
                    result.DeleteMoveConflicts.RemoveAt(i);
                    // Delete/move conflicts keep the source delete in SrcDiff, which is why the
                    // cast to DiffChanged holds here.
                    AddDeleteToApplyIfNeeded((DiffChanged)dlmvConflict.SrcDiff, result);
                }
            }

            for (int i = result.DeleteMoveSourceConflicts.Count - 1; i >= 0; i--)
            {
                MoveDeleteConflict dlmvConflict = result.DeleteMoveSourceConflicts[i] as MoveDeleteConflict;

                if (IsPathInConflicMove(dlmvConflict.DstDiff as DiffMoved, warningsByItem))
                {
                    result.DeleteMoveSourceConflicts.RemoveAt(i);
                    AddDeleteToApplyIfNeeded((DiffChanged)dlmvConflict.SrcDiff, result);
                }
            }

            for (int i = result.MovedEvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict evilTwinConflict = result.MovedEvilTwins[i] as EvilTwinConflict;

                if (IsPathInConflicMove(evilTwinConflict.DstDiff as DiffMoved, warningsByItem))
                {
                    result.MovedEvilTwins.RemoveAt(i);
                    AddMoveToApplyIfNeeded(evilTwinConflict.SrcDiff as DiffMoved, result);
                }
            }

            for (int i = result.DivergentMoveConflicts.Count - 1; i >= 0; i--)
            {
                DivergentMoveConflict dmcConflict = result.DivergentMoveConflicts[i] as DivergentMoveConflict;

                if (IsPathInConflicMove(dmcConflict.DstDiff as DiffMoved, warningsByItem) ||
                    IsSameLocationWithPathProtection(dmcConflict.Src, dmcConflict.Dst, warningsByItem))
                {
                    result.DivergentMoveConflicts.RemoveAt(i);
                    AddMoveToApplyIfNeeded(dmcConflict.Src, result);
                }
            }

            for (int i = result.LoadedTwiceConflicts.Count - 1; i >= 0; i--)
            {
                LoadedTwiceConflict loadedTwiceCflt = result.LoadedTwiceConflicts[i] as LoadedTwiceConflict;

                if (IsSameLocationWithPathProtection(loadedTwiceCflt.Src, loadedTwiceCflt.Dst, warningsByItem))
                {
                    result.LoadedTwiceConflicts.RemoveAt(i);
                    AddAddToApplyIfNeeded((DiffChanged)loadedTwiceCflt.Src, result);
                }
            }
        }

        /// <summary>
        /// Queues the deletion only when it is not already queued and no remaining delete/change,
        /// delete/move or delete/move-source conflict has it as source. Matching is by reference,
        /// and the conflict just removed no longer blocks.
        /// </summary>
        static void AddDeleteToApplyIfNeeded(DiffChanged deleted, MergeTreeResult result)
        {
            if (result.DeletesToApply.Contains(deleted))
                return;

            foreach (ChangeDeleteConflict cflt in result.DeleteChangeConflicts)
            {
                if (cflt.SrcDiff == deleted)
                    return;
            }

            foreach (MoveDeleteConflict cflt in result.DeleteMoveConflicts)
            {
                if (cflt.SrcDiff == deleted)
                    return;
            }

            foreach (MoveSourceDeleteConflict cflt in result.DeleteMoveSourceConflicts)
            {
                if (cflt.SrcDiff == deleted)
                    return;
            }

            result.DeletesToApply.Add(deleted);
        }

        /// <summary>
        /// Same rule for moves: the move is queued only when it is not already queued and no
        /// remaining move-related conflict list has it as source.
        /// </summary>
        static void AddMoveToApplyIfNeeded(DiffMoved moved, MergeTreeResult result)
        {
            if (result.MovesToApply.Contains(moved))
                return;

            foreach (MoveDeleteConflict cflt in result.MoveDeleteConflicts)
            {
                if (cflt.SrcDiff == moved)
                    return;
            }

            foreach (MoveSourceDeleteConflict cflt in result.MoveSourceDeleteConflicts)
            {
                if (cflt.SrcDiff == moved)
                    return;
            }

            foreach (DivergentMoveConflict cflt in result.DivergentMoveConflicts)
            {
                if (cflt.SrcDiff == moved)
                    return;
            }

            foreach (CycleMoveConflict cflt in result.CyleMoveConflicts)
            {
                if (cflt.SrcDiff == moved)
                    return;
            }

            foreach (AddMoveConflict cflt in result.MoveAddConflicts)
            {
                if (cflt.SrcDiff == moved)
                    return;
            }

            foreach (EvilTwinConflict cflt in result.MovedEvilTwins)
            {
                if (cflt.SrcDiff == moved)
                    return;
            }

            result.MovesToApply.Add(moved);
        }

        /// <summary>
        /// Same rule for additions, checked against loaded-twice, add/move, evil-twin and
        /// change/delete conflicts.
        /// </summary>
        static void AddAddToApplyIfNeeded(DiffChanged added, MergeTreeResult result)
        {
            if (result.AddsToApply.Contains(added))
                return;

            foreach (LoadedTwiceConflict cflt in result.LoadedTwiceConflicts)
            {
                if (cflt.SrcDiff == added)
                    return;
            }

            foreach (AddMoveConflict cflt in result.AddMoveConflicts)
            {
                if (cflt.SrcDiff == added)
                    return;
            }

            foreach (EvilTwinConflict cflt in result.EvilTwins)
            {
                if (cflt.SrcDiff == added)
                    return;
            }

            foreach (ChangeDeleteConflict cflt in result.ChangeDeleteConflicts)
            {
                if (cflt.SrcDiff == added)
                    return;
            }

            result.AddsToApply.Add(added);
        }

        /// <summary>
        /// True only for a rename in place: same source and destination parent, a warning for the
        /// item, and a destination name equal to the warning's new name. Example: a move from
        /// /src/a.txt to /src/b.txt with NewName b.txt gives true; a move to /lib/b.txt gives false
        /// because the parents differ.
        /// </summary>
        static bool IsPathInConflicMove(DiffMoved mv, Dictionary<object, PathInConflictWarning> warningsByItem)
        {
            if (mv == null)
                return false;

            if (!mv.SrcParentItemId.Equals(mv.DstParentItemId))
                return false;

            PathInConflictWarning warning;

            if (!warningsByItem.TryGetValue(mv.ItemId, out warning))
                return false;

            string changedName = MergePathOperations.GetName(mv.DstPath);

            return changedName == warning.NewName;
        }

        /// <summary>
        /// True when both diffs share a parent, diffToCheck has a warning whose new name equals its
        /// own name, and diff's name equals the clean form of that name. Example: diffToCheck named
        /// W with NewName W, and diff named N where GetCleanName(W) returns N, gives true.
        /// </summary>
        static bool IsSameLocationWithPathProtection(
            Difference diff, Difference diffToCheck,
            Dictionary<object, PathInConflictWarning> warningsByItem)
        {
            if (!diff.ParentItemId.Equals(diffToCheck.ParentItemId))
                return false;

            PathInConflictWarning warning;

            if (!warningsByItem.TryGetValue(diffToCheck.ItemId, out warning))
                return false;

            string changedName = MergePathOperations.GetName(diffToCheck.Path);

            if (changedName != warning.NewName)
                return false;

            string name = MergePathOperations.GetName(diff.Path);

            // The comparison uses the cleaned name; a raw comparison of the two names would
            // differ.
            string normalizedChangedName = ConflictPath.GetCleanName(changedName);

            return name.Equals(normalizedChangedName);
        }

        /// <summary>
        /// Default loader: asks the data layer for the full changeset trees from the root path "/";
        /// the user and client machine do not reach the query.
        /// </summary>
        class TreeProvider : ITreeProvider
        {
            public TreeNode[] GetTrees(
                uint orgId,
                RepId repId,
                long[] csIds,
                Guid trId,
                SEID user,
                string clientMachine)
            {
                return DataQueryFactory.Get()
                    .GetChangesetTrees(orgId, repId, csIds, "/", trId);
            }
        }

        /// <summary>
        /// Set once in the constructor and used by every tree load.
        /// </summary>
        protected ITreeProvider mTreeProvider;
        protected ITreeRevisionProvider mTreeRevProvider;
        protected IIdGenerator mIdGenerator;

        /// <summary>
        /// One static logger named FindMerge is shared by every resolver instance and by the static
        /// helpers.
        /// </summary>
        protected static readonly ILog mLog = LogManager.GetLogger("FindMerge");
    }
}
