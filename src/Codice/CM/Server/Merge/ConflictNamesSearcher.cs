/*
 * Finds same-name collisions between items that the source and destination sides of a merge place
 * in the same parent directory, and records them in the shared MergeTreeResult. Each public search
 * first copies the relevant added or moved differences from both DiffTrees. MatchCandidates then
 * drops entries whose parent appears on only one side and groups the rest by parent item id.
 * FindNameConflicts pairs entries that end with the same name: pairs of the same kind become
 * evil-twin conflicts, and other pairs become add/move conflicts. Evil twins that turn out to be
 * the same item or the same move are then removed again and recorded as discarded.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    internal class ConflictNamesSearcher
    {
        /// <summary>
        /// Both the result and the discarded-adds list are held by reference, so every search
        /// appends to or removes from the caller's collections.
        /// </summary>
        internal ConflictNamesSearcher(
            MergeTreeResult result,
            List<Difference> discardedAdds)
        {
            mDiscardedAdds = discardedAdds;
            mResult = result;
        }

        internal void FindEvilTwins(
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            // Copies are made because MatchCandidates removes entries from the lists it is given,
            // which leaves the DiffTree contents untouched.
            List<Difference> srcAdds = new List<Difference>(srcDiffs.GetAdded());
            List<Difference> dstAdds = new List<Difference>(dstDiffs.GetAdded());

            List<SameParentDifferences> matchedDiffs = MatchCandidates(srcAdds, dstAdds);

            FindNameConflicts(matchedDiffs, mResult.EvilTwins, true);

            // Walks backwards so RemoveAt does not shift entries not yet visited. An add with the
            // same item id on both sides is the same item rather than a name clash, so it leaves
            // the evil twins and goes to the discarded adds.
            for (int i = mResult.EvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict conflict = mResult.EvilTwins[i] as EvilTwinConflict;

                if (conflict.Src.ItemId.Equals(conflict.Dst.ItemId))
                {
                    mResult.EvilTwins.RemoveAt(i);
                    mDiscardedAdds.Add(conflict.Src);
                }
            }
        }

        internal void FindMovedEvilTwins(
            DiffTree srcDiffs,
            DiffTree dstDiffs)
        {
            List<Difference> srcMoves = new List<Difference>(srcDiffs.GetMoved());
            List<Difference> dstMoves = new List<Difference>(dstDiffs.GetMoved());

            List<SameParentDifferences> matchedDiffs = MatchCandidates(srcMoves, dstMoves);

            // Pairs for which ConflictListOperations.AreSameMoveOperation holds are dropped
            // afterwards, and the source move is recorded in DiscardedMovesWarnings; the Contains
            // check keeps it from being listed twice.
            FindNameConflicts(matchedDiffs, mResult.MovedEvilTwins, true);

            for (int i = mResult.MovedEvilTwins.Count - 1; i >= 0; i--)
            {
                EvilTwinConflict conflict = mResult.MovedEvilTwins[i] as EvilTwinConflict;

                DiffMoved srcMove = conflict.Src as DiffMoved;
                DiffMoved dstMove = conflict.Dst as DiffMoved;

                if (ConflictListOperations.AreSameMoveOperation(srcMove, dstMove))
                {
                    mResult.MovedEvilTwins.RemoveAt(i);

                    if (!mResult.DiscardedMovesWarnings.Contains(srcMove))
                        mResult.DiscardedMovesWarnings.Add(srcMove);
                }
            }
        }

        internal void FindAddMoveConflicts(
           DiffTree srcDiffs,
           DiffTree dstDiffs)
        {
            List<Difference> srcAdds = new List<Difference>(srcDiffs.GetAdded());
            List<Difference> dstMoves = new List<Difference>(dstDiffs.GetMoved());

            List<SameParentDifferences> matchedDiffs = MatchCandidates(
                srcAdds,
                dstMoves);

            // The first pass pairs source adds with destination moves. The second pass swaps the
            // roles and passes false, so each AddMoveConflict still receives its source-side
            // difference first.
            FindNameConflicts(matchedDiffs, mResult.AddMoveConflicts, true);

            List<Difference> dstAdds = new List<Difference>(dstDiffs.GetAdded());
            List<Difference> srcMoves = new List<Difference>(srcDiffs.GetMoved());

            matchedDiffs = MatchCandidates(
                dstAdds,
                srcMoves);

            FindNameConflicts(matchedDiffs, mResult.MoveAddConflicts, false);
        }

        /// <summary>
        /// Runs the pairwise search inside each parent group, so entries under different parents
        /// are never compared.
        /// </summary>
        void FindNameConflicts(
            IList<SameParentDifferences> sameParentDiffs,
            MergeConflictArray result,
            bool bSrcDstWay)
        {
            foreach (SameParentDifferences container in sameParentDiffs)
            {
                FindNameConflicts(
                    container.SrcDiffs,
                    container.DstDiffs,
                    result,
                    bSrcDstWay);
            }
        }

        /// <summary>
        /// Compares every source entry with every destination entry of a group, so the cost is the
        /// product of the two group sizes. The source name is resolved lazily, once per source
        /// entry, and only when a same-parent candidate exists.
        /// </summary>
        void FindNameConflicts(
            List<Difference> src,
            List<Difference> dst,
            MergeConflictArray result,
            bool bSrcDstWay)
        {
            foreach (Difference srcDiff in src)
            {
                string srcName = null;

                foreach (Difference dstDiff in dst)
                {
                    if (srcDiff.ParentItemId == dstDiff.ParentItemId)
                    {
                        if (srcName == null)
                            srcName = MergePathOperations.GetName(srcDiff.Path);

                        // Names as returned by GetName must match exactly under C# string
                        // equality, which is case-sensitive: a/foo.c pairs with a/foo.c but not
                        // with a/Foo.c.
                        if (srcName != MergePathOperations.GetName(dstDiff.Path))
                            continue;

                        // Two plain changes (moves excluded) or two moves with the same name form
                        // an evil twin, which is added straight to the result; any other pairing,
                        // such as an add against a move, falls through to an AddMoveConflict.
                        if (IsDiffChanged(srcDiff) && IsDiffChanged(dstDiff) ||
                            (IsDiffMoved(srcDiff) && IsDiffMoved(dstDiff)))
                        {
                            EvilTwinConflict conflict = new EvilTwinConflict(
                                srcDiff, dstDiff);

                            result.Add(conflict);

                            continue;
                        }

                        AddMoveConflict addMovedConflict;
                        // False means the caller passed destination entries as src, so the
                        // arguments are swapped back to keep the source-side difference first.
                        if (bSrcDstWay)
                        {
                            addMovedConflict = new AddMoveConflict(
                                srcDiff, dstDiff);
                        }
                        else
                        {
                            addMovedConflict = new AddMoveConflict(
                                dstDiff, srcDiff);
                        }

                        ConflictListOperations.AddConflict(result, addMovedConflict);
                    }
                }
            }
        }

        /// <summary>
        /// After both filters, every remaining parent id occurs in both lists, so every group
        /// returned by Match has at least one source and one destination entry. Example: source
        /// parents {5, 7} and destination parents {7, 9} leave only the entries under 7. Both input
        /// lists are modified in place.
        /// </summary>
        List<SameParentDifferences> MatchCandidates(
            List<Difference> srcDiffs,
            List<Difference> dstDiffs)
        {
            Dictionary<long, object> srcParents = BuildParentCache(srcDiffs);
            Dictionary<long, object> dstParents = BuildParentCache(dstDiffs);

            FilterDiffsWithImposibleConflict(srcDiffs, dstParents);
            FilterDiffsWithImposibleConflict(dstDiffs, srcParents);

            return Match(srcDiffs, dstDiffs);
        }

        /// <summary>
        /// The dictionary serves as a set of parent item ids: values are always null and repeated
        /// ids collapse to one key.
        /// </summary>
        Dictionary<long, object> BuildParentCache(List<Difference> diffs)
        {
            Dictionary<long, object> result = new Dictionary<long, object>();

            foreach (Difference diff in diffs)
                result[diff.ParentItemId] = null;

            return result;
        }

        /// <summary>
        /// Iterates backwards so that removals do not skip elements.
        /// </summary>
        void FilterDiffsWithImposibleConflict(
            List<Difference> diffs,
            Dictionary<long, object> parents)
        {
            for (int i = diffs.Count - 1; i >= 0; i--)
            {
                if (!parents.ContainsKey(diffs[i].ParentItemId))
                    diffs.RemoveAt(i);
            }
        }

        /// <summary>
        /// Groups entries by parent item id; within each group, entries keep the order of the input
        /// list.
        /// </summary>
        List<SameParentDifferences> Match(
            List<Difference> srcDiffs,
            List<Difference> dstDiffs)
        {
            Dictionary<long, SameParentDifferences> sameParent =
                new Dictionary<long, SameParentDifferences>();

            foreach (Difference diff in srcDiffs)
            {
                SameParentDifferences container = GetParentItemDiffs(diff.ParentItemId, sameParent);
                container.SrcDiffs.Add(diff);
            }

            foreach (Difference diff in dstDiffs)
            {
                SameParentDifferences container = GetParentItemDiffs(diff.ParentItemId, sameParent);
                container.DstDiffs.Add(diff);
            }

            return new List<SameParentDifferences>(sameParent.Values);
        }

        /// <summary>
        /// Returns the group for the parent id, creating and caching an empty one on the first
        /// request.
        /// </summary>
        SameParentDifferences GetParentItemDiffs(
            long parentItemId,
            Dictionary<long, SameParentDifferences> cache)
        {
            SameParentDifferences result;
            if (cache.TryGetValue(parentItemId, out result))
                return result;

            result = new SameParentDifferences();
            cache[parentItemId] = result;

            return result;
        }

        bool IsDiffMoved(Difference diff)
        {
            return diff is DiffMoved;
        }

        /// <summary>
        /// Moves are excluded explicitly so that a DiffMoved never counts as a change, whatever its
        /// type hierarchy.
        /// </summary>
        bool IsDiffChanged(Difference diff)
        {
            return !(diff is DiffMoved) && (diff is DiffChanged);
        }

        MergeTreeResult mResult;

        List<Difference> mDiscardedAdds;

        /// <summary>
        /// Holds the source and destination entries that share one parent item id.
        /// </summary>
        class SameParentDifferences
        {
            internal List<Difference> SrcDiffs = new List<Difference>();
            internal List<Difference> DstDiffs = new List<Difference>();
        }
    }
}
