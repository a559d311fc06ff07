/*
 * Collects the added and deleted nodes of a changed tree as move candidates, grouped by how many
 * consecutive ancestors share the node's status. FillCandidates fills both lists, with index 0
 * holding nodes whose parent has a different status. EqualizeLastCandidatesLvl then folds the
 * deeper levels of the longer list into its last shared level, so the move matchers can walk both
 * lists with one index.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedCandidatesSearcher
    {
        /// <summary>
        /// A node with null RevInfo is skipped together with its subtree, because its children are
        /// enqueued only after that check. Children of every other node are queued whether or not
        /// the node itself is a candidate.
        /// </summary>
        internal static void FillCandidates(
            TreeChangedNode chgTree,
            bool bIsDiretoryMatching,
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl,
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl)
        {
            Queue<TreeChangedNode> queue = new Queue<TreeChangedNode>();
            queue.Enqueue(chgTree);

            while (queue.Count > 0)
            {
                TreeChangedNode chg = queue.Dequeue();
                if (chg.RevInfo == null)
                    continue;

                if (chg.HasChildren)
                {
                    foreach (TreeChangedNode child in chg.Children)
                        queue.Enqueue(child);
                }

                if (!IsValidCandidateType(chg, bIsDiretoryMatching))
                    continue;

                if (chg.Added)
                {
                    AddCandidate(chg, addedCandidatesByLvl);
                    continue;
                }

                if (chg.Deleted)
                {
                    AddCandidate(chg, deletedCandidatesByLvl);
                    continue;
                }
            }
        }

        static bool IsValidCandidateType(
            TreeChangedNode chg,
            bool bIsDiretoryMatching)
        {
            if (bIsDiretoryMatching)
                return chg.IsDirectory();

            return !chg.IsDirectory();
        }

        /// <summary>
        /// Both lists must be non-empty, otherwise the last allowed level would be -1. Example:
        /// with four added levels and two deleted levels, added levels 3 and 2 are merged into
        /// added level 1, leaving two levels on each side.
        /// </summary>
        internal static void EqualizeLastCandidatesLvl(
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl,
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl)
        {
            if (addedCandidatesByLvl.Count == deletedCandidatesByLvl.Count)
                return;

            if (addedCandidatesByLvl.Count > deletedCandidatesByLvl.Count)
            {
                SetCandidatesLastLvlTo(
                    deletedCandidatesByLvl.Count - 1, addedCandidatesByLvl);
                return;
            }

            SetCandidatesLastLvlTo(
                addedCandidatesByLvl.Count - 1, deletedCandidatesByLvl);
        }

        static void SetCandidatesLastLvlTo(
            int lastAllowedLvl,
            IList<PotentialList<TreeChangedNode>> candidatesByLvl)
        {
            // Walking down from the deepest level means each RemoveAt leaves the lower indices,
            // including lastAllowedLvl, in place.
            for (int i = candidatesByLvl.Count - 1; i > lastAllowedLvl; i--)
            {
                PotentialList<TreeChangedNode> lvlCandidates = candidatesByLvl[i];
                candidatesByLvl.RemoveAt(i);
                candidatesByLvl[lastAllowedLvl].AddRange(lvlCandidates);
            }
        }

        static void AddCandidate(
            TreeChangedNode candidate,
            IList<PotentialList<TreeChangedNode>> candidatesByLvl)
        {
            int nLvl = GetCandidateLvl(candidate);
            PotentialList<TreeChangedNode> lvlCandidates =
                GetLvlCandidates(nLvl, candidatesByLvl);

            lvlCandidates.Add(candidate);
        }

        /// <summary>
        /// Appends empty levels as needed: asking for level 3 on a two-level list adds levels 2 and
        /// 3.
        /// </summary>
        static PotentialList<TreeChangedNode> GetLvlCandidates(
            int lvl,
            IList<PotentialList<TreeChangedNode>> candidatesByLvl)
        {
            while (candidatesByLvl.Count <= lvl)
                candidatesByLvl.Add(new PotentialList<TreeChangedNode>());

            return candidatesByLvl[lvl];
        }

        /// <summary>
        /// Counts ancestors in a row with the candidate's status. For an added file c whose parent
        /// b and grandparent a are also added, but whose great-grandparent is not, the result is 2.
        /// A node whose parent differs, and the tree root, get 0.
        /// </summary>
        static int GetCandidateLvl(TreeChangedNode candidate)
        {
            int lvl = 0;

            TreeChangedNode parent = candidate;
            while (parent != null)
            {
                TreeChangedNode grandParent = parent.Parent;
                if (grandParent == null)
                    return lvl;

                if (grandParent.Status != candidate.Status)
                    return lvl;

                lvl++;
                parent = parent.Parent;
            }

            return lvl;
        }
    }
}
