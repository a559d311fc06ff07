/*
 * Computes a three-way merge between a source tree, a destination tree and their common ancestor.
 * Both sides are diffed against the ancestor, and then a fixed sequence of conflict searchers runs
 * over the two diff sets. Each searcher writes into one shared MergeTreeResult, and some also
 * share the discarded-adds and discarded-moves lists. Finally the source operations to apply are
 * calculated and filtered. The intermediate-merge overload adds the differences of earlier
 * unsolved conflicts to the source diffs, then strips those same instances from the resulting
 * operations. Every step's duration is logged and added to static performance counters.
 */
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;
using Codice.LogWrapper;

namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Each instance keeps its result and discarded lists for its whole life, so a second FindMerge
    /// call on the same instance adds to whatever the first one left.
    /// </summary>
    public class MergeTree
    {
        /// <summary>
        /// Exposes the same MergeTreeResult instance that every searcher and filter fills in place;
        /// it is only meaningful after a FindMerge call.
        /// </summary>
        public MergeTreeResult Result { get { return mResult; } }

        public void FindMerge(
            TreeNode ancestor,
            TreeNode src,
            TreeNode dst)
        {
            // The ancestor's repository id is used for every performance log line in this run,
            // including the ones written by the private FindMerge.
            mRepId = ancestor.RevInfo.RepId;

            mLog.DebugFormat(
                "MergeTree.FindMerge Going to calculate merge for " +
                    "ancestor cs:{0}, src cs:{1}, dst cs:{2}, repId {3}",
                ancestor.RevInfo.Changeset, src.RevInfo.Changeset, dst.RevInfo.Changeset,
                ancestor.RevInfo.RepId);

            // Start tick for the whole operation; it is passed by value to LogFindMergeTime, so
            // the final total still measures from here even though the later LogFindMergePerf call
            // resets it.
            long ini = System.Environment.TickCount;

            // Both diffs are taken against the same ancestor, so an item touched on both sides
            // appears once in each DiffTree and can be paired by the searchers.
            DiffTree srcDiffs = CalculateDiffs(
                mRepId,
                ancestor,
                src);

            DiffTree dstDiffs = CalculateDiffs(
                mRepId,
                ancestor,
                dst);

            FindMerge(src, dst, srcDiffs, dstDiffs);

            LogFindMergeTime(ini, ancestor.RevInfo.Changeset, src.RevInfo.Changeset, dst.RevInfo.Changeset, false);
            // Passing 0 items just records the elapsed time since the start into the total
            // FindMerge counter.
            LogFindMergePerf(mRepId, "Total FindMerge Time", 0, ref ini, ref mPerformance.mTotalFindMergeOperationTime);
        }

        public void FindMerge(
            TreeNode ancestor,
            TreeNode src,
            TreeNode dst,
            System.Collections.Generic.List<MergeConflict> unsolvedConflicts)
        {
            mRepId = ancestor.RevInfo.RepId;

            mLog.DebugFormat(
                "MergeTree.FindMerge Going to calculate intermediate merge for " +
                    "ancestor cs:{0}, src cs:{1}, dst cs:{2}, repId {3}",
                ancestor.RevInfo.Changeset, src.RevInfo.Changeset, dst.RevInfo.Changeset,
                ancestor.RevInfo.RepId);

            long ini = System.Environment.TickCount;

            // A null list of unsolved conflicts yields null here, which FilterPendingDifferences
            // later treats as nothing to filter.
            System.Collections.Generic.List<Difference> pendingDifferences = GetPendingDifferences(unsolvedConflicts);

            DiffTree srcDiffs = CalculateDiffs(
                mRepId,
                ancestor,
                src);

            // Pending differences go into the source side only, so earlier unsolved changes take
            // part in conflict detection as if the source had made them again.
            srcDiffs.AddPendingDifferences(pendingDifferences);

            DiffTree dstDiffs = CalculateDiffs(
                mRepId,
                ancestor,
                dst);

            // multiple diffs per item is for intermediate merges.
            // This disables assertions when searching for multiple operations
            // on the same item (multiple changed/moved for example).
            mbMultipleDiffsPerItem = true;

            FindMerge(src, dst, srcDiffs, dstDiffs);

            // This runs after FindMerge so that operations built from the re-added pending
            // differences are removed again, while any conflicts they produced remain in the
            // result.
            FilterPendingDifferences(pendingDifferences);

            LogFindMergeTime(ini, ancestor.RevInfo.Changeset, src.RevInfo.Changeset, dst.RevInfo.Changeset, false);
            LogFindMergePerf(mRepId, "Total FindMerge Time", 0, ref ini, ref mPerformance.mTotalFindMergeOperationTime);
        }

        /// <summary>
        /// Builds a DiffTree from baseTree to tree and charges its duration and item count to the
        /// shared diff-time counter.
        /// </summary>
        DiffTree CalculateDiffs(
            RepId repId,
            TreeNode baseTree,
            TreeNode tree)
        {
            long ini = System.Environment.TickCount;

            DiffTree diffTree = new DiffTree();
            diffTree.Diff(baseTree, tree);

            string message = string.Format("Diff cs:{0} cs:{1}",
                    baseTree.RevInfo.Changeset, tree.RevInfo.Changeset);

            LogFindMergePerf(mRepId, message, diffTree.GetCount(),
                ref ini, ref mPerformance.mDiffTime);

            return diffTree;
        }

        /// <summary>
        /// Flattens conflicts into their source and destination differences. For example, a
        /// conflict with both sides set contributes 2 entries, and one with only SrcDiff
        /// contributes 1. The list keeps the same object references, which IsPendingDifference
        /// relies on.
        /// </summary>
        System.Collections.Generic.List<Difference> GetPendingDifferences(
            System.Collections.Generic.List<MergeConflict> unsolvedConflicts)
        {
            if (unsolvedConflicts == null)
                return null;

            var result = new System.Collections.Generic.List<Difference>();

            foreach (MergeConflict conflict in unsolvedConflicts)
            {
                if (conflict.SrcDiff != null)
                    result.Add(conflict.SrcDiff);

                if (conflict.DstDiff != null)
                    result.Add(conflict.DstDiff);
            }

            return result;
        }

        /// <summary>
        /// Removes pending differences from the adds, deletes and moves to apply, and from writable
        /// xlink conflicts; an empty or null list leaves the result untouched.
        /// </summary>
        void FilterPendingDifferences(System.Collections.Generic.List<Difference> pendingDifferences)
        {
            if (pendingDifferences == null || pendingDifferences.Count == 0)
                return;

            FilterPendingDifferences(mResult.AddsToApply, pendingDifferences);
            FilterPendingDifferences(mResult.DeletesToApply, pendingDifferences);
            FilterPendingDifferences(mResult.MovesToApply, pendingDifferences);

            FilterPendingDifferences(mResult.WritableXlinkConflicts, pendingDifferences);
        }

        /// <summary>
        /// Every element is cast to WritableXlinkConflict. Only copy-merge conflicts whose Src is
        /// one of the pending differences are dropped, and other conflicts stay.
        /// </summary>
        void FilterPendingDifferences(
            Codice.CM.Common.Serialization.MergeConflictArray writableXlinksConflicts,
            System.Collections.Generic.List<Difference> pendingDifferences)
        {
            if (pendingDifferences == null)
                return;

            // Iterates backwards so that RemoveAt does not shift the indexes still to be visited.
            for (int i = writableXlinksConflicts.Count - 1; i >= 0; i--)
            {
                var conflict = (WritableXlinkConflict)writableXlinksConflicts[i];

                if (!conflict.IsCopyMerge)
                    continue;

                if (!IsPendingDifference(conflict.Src, pendingDifferences))
                    continue;

                writableXlinksConflicts.RemoveAt(i);
            }
        }

        void FilterPendingDifferences<T>(
            System.Collections.Generic.List<T> operations,
            System.Collections.Generic.List<Difference> pendingDifferences)
            where T : Difference
        {
            if (pendingDifferences == null)
                return;

            // Backwards iteration keeps removal by index valid. For example, with 3 items where
            // items 2 and 0 are pending, removing index 2 first leaves index 0 unchanged.
            for (int i = operations.Count - 1; i >= 0; i--)
            {
                if(!IsPendingDifference(operations[i],pendingDifferences))
                    continue;

                operations.RemoveAt(i);
            }
        }

        /// <summary>
        /// Linear search by reference identity, costing O(n) per call, so the filters above are
        /// O(operations × pending).
        /// </summary>
        bool IsPendingDifference(
            Difference diff,
            System.Collections.Generic.List<Difference> pendingDifferences)
        {
            foreach (Difference pending in pendingDifferences)
            {
                // The casts to object force reference comparison, bypassing any == overload on
                // Difference, so only the exact instances taken from the conflicts match.
                if ((object)pending == (object)diff)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the conflict searchers in a fixed order and logs each step. LogFindMergePerf resets
        /// ini after every step, so each logged time covers only the step just before it.
        /// </summary>
        void FindMerge(
            TreeNode src,
            TreeNode dst,
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            long ini = System.Environment.TickCount;

            FileConflictsSearcher fileConflictsSearcher = new FileConflictsSearcher(
                mResult, mbMultipleDiffsPerItem);
            fileConflictsSearcher.FindFileConflicts(srcDiffs, dstDiffs);

            LogFindMergePerf(
                mRepId,
                "FindFileConflicts",
                mResult.FileConflicts.Count,
                ref ini,
                ref mPerformance.mFindFileConflictsTime);

            // Divergent moves are detected before cycle moves and name conflicts, and identical
            // moves seen on both sides are recorded as discarded-move warnings here.
            FindDivergentMoveConflicts(srcDiffs, dstDiffs);
            LogFindMergePerf(
                mRepId,
                "FindDivergentMoveConflicts",
                mResult.DivergentMoveConflicts.Count,
                ref ini,
                ref mPerformance.mFindDivergentMoveConflictsTime);

            // Each cache is built over its own side's tree and is shared by the cycle-move search
            // and by that side's change/delete search.
            ParentItemCache srcParentItemCache = new ParentItemCache(src);
            ParentItemCache dstParentItemCache = new ParentItemCache(dst);

            CycleMoveConflictsSearcher.FindCycleMoveConflicts(
                srcDiffs.GetMoved(),
                dstDiffs.GetMoved(),
                srcParentItemCache,
                dstParentItemCache,
                mResult.CyleMoveConflicts);

            LogFindMergePerf(mRepId, "FindCyclicMoveConflicts", mResult.CyleMoveConflicts.Count,
                ref ini, ref mPerformance.mFindCycleMoveConflictsTime);

            // The searcher receives mDiscardedAdds, so the same list reaches it, FindLoadedTwice
            // and the operations filter.
            ConflictNamesSearcher conflictNamesSearcher = new ConflictNamesSearcher(mResult, mDiscardedAdds);
            conflictNamesSearcher.FindEvilTwins(srcDiffs, dstDiffs);

            LogFindMergePerf(mRepId, "FindEvilTwins", mResult.EvilTwins.Count,
                ref ini, ref mPerformance.mFindEvilTwinConflictsTime);

            conflictNamesSearcher.FindMovedEvilTwins(srcDiffs, dstDiffs);

            LogFindMergePerf(mRepId, "FindMovedEvilTwin", mResult.MovedEvilTwins.Count,
                ref ini, ref mPerformance.mFindMovedEvilTwinsConflictsTime);

            conflictNamesSearcher.FindAddMoveConflicts(srcDiffs, dstDiffs);

            LogFindMergePerf(mRepId, "FindAddMoveConflicts",
                mResult.AddMoveConflicts.Count + mResult.MoveAddConflicts.Count,
                ref ini, ref mPerformance.mFindAddMoveConflictsTime);

            // Called twice with the roles swapped: first source changes against destination
            // deletes, then the reverse, with the flag telling which side is the source.
            ChangeDeleteConflictsSearcher.FindChangesOnDelete(
                srcDiffs,
                dstDiffs,
                srcParentItemCache,
                true,
                mResult,
                mbMultipleDiffsPerItem);

            ChangeDeleteConflictsSearcher.FindChangesOnDelete(
                dstDiffs,
                srcDiffs,
                dstParentItemCache,
                false,
                mResult,
                mbMultipleDiffsPerItem);

            LogFindMergePerf(mRepId, "FindChangesOnDelete",
                mResult.ChangeDeleteConflicts.Count
                + mResult.DeleteChangeConflicts.Count
                + mResult.MoveDeleteConflicts.Count
                + mResult.DeleteMoveConflicts.Count,
                ref ini, ref mPerformance.mFindChangeDeleteConflictsTime);

            // This fills mDiscardedAdds before the OperationsToApplyFilter is built with that list
            // below.
            FindLoadedTwice(srcDiffs, dstDiffs);

            LogFindMergePerf(mRepId, "FindLoadedTwice", mResult.LoadedTwiceConflicts.Count,
                ref ini, ref mPerformance.mFindLoadedTwiceConflictsTime);

            OperationsToApplyFilter operationsToApplyFilter = new OperationsToApplyFilter(
                mResult, mDiscardedAdds, mDiscardedMoves, mbMultipleDiffsPerItem);

            // Note: Order of following methods is important

            // calculates OperationsToApply for Add operations
            operationsToApplyFilter.CalculateAddsToApply(srcDiffs);
            // calculates OperationsToApply for Move operations
            operationsToApplyFilter.CalculateMovesToApply(srcDiffs);
            // calculates OperationsToApply for Delete operations
            operationsToApplyFilter.CalculateDeletesToApply(srcDiffs);

            LogFindMergePerf(mRepId, "CalculateOperationsToApply",
                mResult.AddsToApply.Count + mResult.DeletesToApply.Count + mResult.MovesToApply.Count,
                ref ini, ref mPerformance.mCalculateOpsToApplyTime);

            // These filters run after the operations are calculated, because they prune those
            // lists and the already found conflicts.
            operationsToApplyFilter.FilterModifiedOnSource();
            operationsToApplyFilter.FilterFSProtectionsToApply();
            operationsToApplyFilter.FilterWritableXlinksConflicts();

            operationsToApplyFilter.FilterConflictsAndOperationsUnderAddInConflict(src, dst);

            LogFindMergePerf(mRepId, "FilterOperationsAndConflictsToApply", 0,
                ref ini, ref mPerformance.mFilterOperationsToApplyTime);
        }

        /// <summary>
        /// Matches each destination move with source moves of the same item. A matched source move
        /// is removed from the working list so that later destination moves cannot pair with it
        /// again. Identical moves become warnings and differing ones become DivergentMoveConflicts.
        /// </summary>
        void FindDivergentMoveConflicts(DiffTree srcDiffs, DiffTree dstDiffs)
        {
            // Converts to lists so we can remove previous matches from both directions
            var srcMoves = new System.Collections.Generic.List<DiffMoved>(srcDiffs.GetMoved());
            var dstMoves = new System.Collections.Generic.List<DiffMoved>(dstDiffs.GetMoved());

            foreach (var dst in dstMoves)
            {
                System.Collections.Generic.List<DiffMoved> matches =
                    ConflictListOperations.FindDifferences(srcMoves, dst, mbMultipleDiffsPerItem);

                if (matches == null)
                    continue;

                foreach(var src in matches)
                {
                    ConflictListOperations.RemoveSolvedConflictFromPending(
                        srcMoves, src, mbMultipleDiffsPerItem);

                    // The same move on both sides is not a conflict, and the Contains check keeps
                    // each source move from being warned twice.
                    if (ConflictListOperations.AreSameMoveOperation(src, dst))
                    {
                        if (!mResult.DiscardedMovesWarnings.Contains(src))
                            mResult.DiscardedMovesWarnings.Add(src);

                        continue;
                    }

                    // Same resource moved in different ways
                    // Add conflict with just one of them
                    ConflictListOperations.AddConflict(
                        mResult.DivergentMoveConflicts,
                        new DivergentMoveConflict(src, dst));
                }
            }
        }

        /// <summary>
        /// Pairs items added on both sides by ItemId. If the parent, content and cleaned name all
        /// match, the source add is discarded as already present. Otherwise a LoadedTwiceConflict
        /// is recorded.
        /// </summary>
        void FindLoadedTwice(
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            // Converts to list so we can remove previous matches
            System.Collections.Generic.List<DiffChanged> srcAdded = new System.Collections.Generic.List<Common.Merge.DiffChanged>(srcDiffs.GetAdded());

            // The cache is keyed by ItemId. If the destination added the same ItemId twice, the
            // later entry overwrites the earlier one, so only that one is compared.
            System.Collections.Generic.Dictionary<object, DiffChanged> changedCache =
                BuildDiffChangedCache(dstDiffs.GetAdded());

            foreach(DiffChanged srcDiff in srcAdded)
            {
                DiffChanged dstDiff;
                
                if (!changedCache.TryGetValue(srcDiff.ItemId, out dstDiff))
                    continue;

                if (IsSameChangeForLoadedTwiceDetection(srcDiff, dstDiff))
                {
                    mDiscardedAdds.Add(srcDiff);
                    continue;
                }

                ConflictListOperations.AddConflict(
                    mResult.LoadedTwiceConflicts,
                    new LoadedTwiceConflict(srcDiff, dstDiff),
                    false);
            }
        }

        /// <summary>
        /// Checks run cheapest first: a parent mismatch returns false before any content comparison
        /// happens.
        /// </summary>
        bool IsSameChangeForLoadedTwiceDetection(DiffChanged srcDiff, DiffChanged dstDiff)
        {
            if (srcDiff.ParentItemId != dstDiff.ParentItemId)
                return false;

            if (!SameContentChecker.IsSameContent(srcDiff, dstDiff))
                return false;

            return IsSameNameWithoutPathProtection(srcDiff.Path, dstDiff.Path);
        }

        /// <summary>
        /// Compares only the last path segment after GetCleanName, using case-sensitive ordinal
        /// string equality.
        /// </summary>
        bool IsSameNameWithoutPathProtection(string srcPath, string dstPath)
        {
            string srcName = ConflictPath.GetCleanName(MergePathOperations.GetName(srcPath));
            string dstName = ConflictPath.GetCleanName(MergePathOperations.GetName(dstPath));

            return srcName.Equals(dstName);
        }

        System.Collections.Generic.Dictionary<object, DiffChanged> BuildDiffChangedCache(System.Collections.Generic.List<DiffChanged> diffs)
        {
            System.Collections.Generic.Dictionary<object, DiffChanged> result =
                new System.Collections.Generic.Dictionary<object, DiffChanged>();

            foreach(var diff in diffs)
            {
                result[diff.ItemId] = diff;
            }

            return result;
        }

        /// <summary>
        /// Reads elapsed milliseconds since ini, logs them with the item count, adds them to the
        /// counter passed in, and moves ini to now. For example, ini=1000 and end=1250 logs 250 ms,
        /// and the next step then measures from 1250 onward.
        /// </summary>
        static void LogFindMergePerf(RepId repId, string msg, int items, ref long ini, ref long val)
        {
            long end = System.Environment.TickCount;
            long msecs = end - ini;

            mLog.DebugFormat("{0,-30}:\t{1,5} objects\t{2,5} ms\t(repId:{3})",
                msg, items, msecs, repId);

            mPerformance.Increment(msecs, ref val);

            ini = System.Environment.TickCount;
        }

        /// <summary>
        /// Writes the total at Info level, and also at Warn level when it exceeds
        /// SLOW_MERGE_LIMIT_MS. For example, 25000 ms produces both lines, while 15000 ms produces
        /// only the Info line.
        /// </summary>
        void LogFindMergeTime(long ini, long baseCset, long srcCset, long dstCset, bool bIntermediate)
        {
            long end = System.Environment.TickCount;
            long msecs = end - ini;

            string intermediateMsg = bIntermediate ? "(Intermediate merges) " : string.Empty;

            string msg = string.Format(
                "FindMerge {5}calculated in {0} ms. base cs:{1}, src cs:{2}, dst cs:{3} (repId:{4})",
                msecs, baseCset, srcCset, dstCset, mRepId, intermediateMsg);

            if (msecs > SLOW_MERGE_LIMIT_MS)
            {
                mLog.WarnFormat("SLOW MERGE!!! : {0}", msg);
            }

            mLog.Info(msg);
        }

        /// <summary>
        /// Created once per instance and never replaced, and handed to every searcher and filter so
        /// they all write into it.
        /// </summary>
        MergeTreeResult mResult = new MergeTreeResult();

        /// <summary>
        /// Set only by the intermediate overload, and passed to the searchers so they accept
        /// several differences for the same item.
        /// </summary>
        bool mbMultipleDiffsPerItem;

        /// <summary>
        /// Source adds that need no operation, filled by FindLoadedTwice and shared with the name
        /// searcher and the operations filter.
        /// </summary>
        System.Collections.Generic.List<Difference> mDiscardedAdds =
            new System.Collections.Generic.List<Difference>();

        System.Collections.Generic.List<Difference> mDiscardedMoves =
            new System.Collections.Generic.List<Difference>();

        static readonly ILog mLog = LogManager.GetLogger("FindMerge");

        /// <summary>
        /// Static, so its timing totals accumulate across every MergeTree instance.
        /// </summary>
        static FindMergePerformance mPerformance = new FindMergePerformance();
        RepId mRepId;

        /// <summary>
        /// Threshold in milliseconds (20 seconds) above which a merge is also logged as a warning.
        /// </summary>
        const long SLOW_MERGE_LIMIT_MS = 20000;
    }
}
