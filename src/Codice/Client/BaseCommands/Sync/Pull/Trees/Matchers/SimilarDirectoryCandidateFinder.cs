/*
 * Finds, for an added directory, a deleted directory whose contents moved into it. It groups the
 * added directory's move-destination children by the parent of each move source. It keeps only
 * source parents that are deleted and whose changes per unit stay within the allowed ratio, and
 * returns the lone survivor or picks among several. Ties are broken in order by same parent as the
 * added directory, then most matched parent-name levels, then same name, and finally fewest
 * changes per unit. No state is kept between calls.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class SimilarDirectoryCandidateFinder
    {
        /// <summary>
        /// Returns the chosen deleted source parent, or null when no move-destination child leads
        /// to an acceptable one.
        /// </summary>
        internal static TreeChangedNode FindDeletedFor(
            TreeChangedNode addedDir,
            double allowedChangesPerUnit)
        {
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent =
                GroupMovedBySrcParent(addedDir);

            if (movedBySrcParent.Count == 0)
                return null;

            FilterNotValidCandidates(movedBySrcParent, allowedChangesPerUnit);

            if (movedBySrcParent.Count == 0)
                return null;

            if (movedBySrcParent.Count == 1)
                return GetFirst(movedBySrcParent.Keys);

            return GetBestCandidate(addedDir, movedBySrcParent);
        }

        static Dictionary<TreeChangedNode, IList<TreeChangedNode>> GroupMovedBySrcParent(
            TreeChangedNode addedDir)
        {
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> result =
                new Dictionary<TreeChangedNode, IList<TreeChangedNode>>(
                    TreeChangedNodeReferenceComparer.Default);

            foreach (TreeChangedNode child in addedDir.Children)
            {
                // Only children that are move destinations count, and each is grouped under its
                // source's parent.
                if (!child.MovedDst)
                    continue;

                TreeChangedNode movedDst = child;
                // The move reference of a destination is its source node, whose Parent is the
                // directory the child was moved out of.
                TreeChangedNode movedSrc = (TreeChangedNode)movedDst.GetMoveReference();

                if (!result.TryGetValue(movedSrc.Parent, out IList<TreeChangedNode> moved))
                {
                    moved = new List<TreeChangedNode>();
                    result.Add(movedSrc.Parent, moved);
                }

                moved.Add(movedDst);
            }

            return result;
        }

        /// <summary>
        /// Drops source parents that are not deleted or whose changes per unit exceed
        /// allowedChangesPerUnit; a value equal to the limit is kept.
        /// </summary>
        static void FilterNotValidCandidates(
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent,
            double allowedChangesPerUnit)
        {
            // Removals are collected and applied after the loop because a Dictionary cannot be
            // changed while its Keys are being enumerated.
            IList<TreeChangedNode> invalidCandidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode candidate in movedBySrcParent.Keys)
            {
                if (!candidate.Deleted)
                {
                    invalidCandidates.Add(candidate);
                    continue;
                }

                double changesPerUnit =
                    GetChangesPerUnit(candidate, movedBySrcParent[candidate]);

                if (changesPerUnit <= allowedChangesPerUnit)
                    continue;

                invalidCandidates.Add(candidate);
            }

            foreach (TreeChangedNode candidate in invalidCandidates)
            {
                movedBySrcParent.Remove(candidate);
            }
        }

        /// <summary>
        /// Returns the first key the collection enumerates, or null if it is empty; used when
        /// exactly one key remains.
        /// </summary>
        static TreeChangedNode GetFirst(ICollection<TreeChangedNode> srcParents)
        {
            foreach (TreeChangedNode item in srcParents)
                return item;

            return null;
        }

        /// <summary>
        /// Candidates sharing addedDir's parent node come first: a single one is returned, several
        /// go on to the name and similarity tie-break. Without any, the candidates with the highest
        /// matched parent-name level count go through the same tie-break.
        /// </summary>
        static TreeChangedNode GetBestCandidate(
            TreeChangedNode addedDir,
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent)
        {
            IList<TreeChangedNode> sameParentCandidates = GetSameParentCandidates(
                addedDir, movedBySrcParent.Keys);

            if (sameParentCandidates.Count > 0)
            {
                if (sameParentCandidates.Count == 1)
                    return sameParentCandidates[0];

                return GetBestCandidate(
                    addedDir, sameParentCandidates, movedBySrcParent);
            }

            IList<TreeChangedNode> bestMatchedParentNameLvlsCandidates =
                GetBestMatchedParentNameLvlsCandidates(
                    addedDir, movedBySrcParent.Keys);

            if (bestMatchedParentNameLvlsCandidates.Count == 1)
                return bestMatchedParentNameLvlsCandidates[0];

            return GetBestCandidate(addedDir,
                bestMatchedParentNameLvlsCandidates, movedBySrcParent);
        }

        static IList<TreeChangedNode> GetSameParentCandidates(
            TreeChangedNode addedDir,
            ICollection<TreeChangedNode> deletedCandidates)
        {
            IList<TreeChangedNode> candidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode deleted in deletedCandidates)
            {
                if (addedDir.Parent != deleted.Parent)
                    continue;

                candidates.Add(deleted);
            }

            return candidates;
        }

        /// <summary>
        /// Keeps every candidate tied at the highest level count and clears the list whenever a
        /// higher count appears; e.g. counts 1, 3, 3, 2 keep the second and third candidates. The
        /// running best starts at zero, so if every count is zero all candidates are kept.
        /// </summary>
        static IList<TreeChangedNode> GetBestMatchedParentNameLvlsCandidates(
            TreeChangedNode addedDir,
            ICollection<TreeChangedNode> deletedCandidates)
        {
            int bestMatchedParentNameLvls = 0;
            IList<TreeChangedNode> candidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode deleted in deletedCandidates)
            {
                int matchedParentNameLvls =
                    MatchedParentNameLvlsCalculator.GetMatchedParentNameLvls(
                        deleted, addedDir, int.MaxValue);

                if (matchedParentNameLvls < bestMatchedParentNameLvls)
                    continue;

                if (matchedParentNameLvls > bestMatchedParentNameLvls)
                {
                    bestMatchedParentNameLvls = matchedParentNameLvls;
                    candidates.Clear();
                }

                candidates.Add(deleted);
            }

            return candidates;
        }

        /// <summary>
        /// Prefers candidates named like addedDir. With none, all candidates are ranked by changes
        /// per unit; with several, only the same-name ones are ranked.
        /// </summary>
        static TreeChangedNode GetBestCandidate(
            TreeChangedNode addedDir,
            IList<TreeChangedNode> candidates,
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent)
        {
            IList<TreeChangedNode> sameNameCandidates =
                GetSameNameCandidates(addedDir, candidates);

            if (sameNameCandidates.Count == 0)
                return GetMostSimilarCandidate(
                    candidates, movedBySrcParent);

            if (sameNameCandidates.Count == 1)
                return sameNameCandidates[0];

            return GetMostSimilarCandidate(
                sameNameCandidates, movedBySrcParent);
        }

        static IList<TreeChangedNode> GetSameNameCandidates(
            TreeChangedNode addedDir,
            IList<TreeChangedNode> candidates)
        {
            IList<TreeChangedNode> sameNameCandidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode deletedCandidate in candidates)
            {
                if (deletedCandidate.Name != addedDir.Name)
                    continue;

                sameNameCandidates.Add(deletedCandidate);
            }

            return sameNameCandidates;
        }

        /// <summary>
        /// Returns the candidate with the lowest changes per unit. Only strictly greater values are
        /// skipped, so among equal values the later candidate replaces the earlier one, and a value
        /// of zero returns at once.
        /// </summary>
        static TreeChangedNode GetMostSimilarCandidate(
            IList<TreeChangedNode> candidates,
            Dictionary<TreeChangedNode, IList<TreeChangedNode>> movedBySrcParent)
        {
            TreeChangedNode bestCandidate = null;
            double minChangesPerUnit = double.MaxValue;

            foreach (TreeChangedNode deletedCandidate in candidates)
            {
                double changesPerUnit = GetChangesPerUnit(
                    deletedCandidate, movedBySrcParent[deletedCandidate]);

                if (changesPerUnit > minChangesPerUnit)
                    continue;

                bestCandidate = deletedCandidate;
                minChangesPerUnit = changesPerUnit;

                if (minChangesPerUnit == 0)
                    return bestCandidate;
            }

            return bestCandidate;
        }

        /// <summary>
        /// Ratio of children left behind on both sides to the source parent's child count; e.g. a
        /// source parent with 10 children, 8 of them moved into a destination that has 9 children,
        /// gives (2 + 1) / 10 = 0.3.
        /// </summary>
        static double GetChangesPerUnit(
            TreeChangedNode srcParent,
            IList<TreeChangedNode> moved)
        {
            int deletedChildrenSrc = srcParent.ChildrenCount - moved.Count;
            // Every moved node in a group is a child of the added directory, so the first one's
            // Parent is the destination; groups are never empty because a list is created only
            // when a node is added to it.
            int deletedChildrenDst = moved[0].Parent.ChildrenCount - moved.Count;

            return (double)(deletedChildrenSrc + deletedChildrenDst)
                / srcParent.ChildrenCount;
        }
    }
}
