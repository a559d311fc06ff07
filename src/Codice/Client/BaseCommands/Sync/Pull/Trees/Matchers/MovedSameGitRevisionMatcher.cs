/*
 * Finds moves by git revision: the finder, built from the git revision map and the revision
 * translator, pairs added and deleted nodes, and each pair becomes a single moved node. Candidates
 * are grouped by level through MovedCandidatesSearcher and walked from the deepest level to 0. At
 * each level, that level's added candidates are given to the finder and the deleted ones are tried
 * in three passes. Those still unmatched are carried down to the next level. Directories and files
 * use separate entry points over the same routine.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedSameGitRevisionMatcher
    {
        internal static void MatchAddedDirectoriesByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            MatchByGitRevision(
                chgTree,
                nodeConverter,
                revTranslator,
                gitRevisionByChgNode,
                true);
        }

        internal static void MatchAddedFilesByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode)
        {
            MatchByGitRevision(
                chgTree,
                nodeConverter,
                revTranslator,
                gitRevisionByChgNode,
                false);
        }

        static void MatchByGitRevision(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter,
            IRevisionTranslator revTranslator,
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            bool bIsDirectoryMatching)
        {
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl =
                new List<PotentialList<TreeChangedNode>>();
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl =
                new List<PotentialList<TreeChangedNode>>();

            MovedCandidatesSearcher.FillCandidates(
                chgTree,
                bIsDirectoryMatching,
                addedCandidatesByLvl,
                deletedCandidatesByLvl);

            // A move needs candidates on both sides. This check also keeps
            // EqualizeLastCandidatesLvl from using a last level of -1.
            if (addedCandidatesByLvl.Count == 0)
                return;
            if (deletedCandidatesByLvl.Count == 0)
                return;

            MovedCandidatesSearcher.EqualizeLastCandidatesLvl(
                addedCandidatesByLvl, deletedCandidatesByLvl);

            SameGitRevisionCandidateFinder addedFinder =
                new SameGitRevisionCandidateFinder(
                    gitRevisionByChgNode, revTranslator);

            // After equalizing, both lists have the same count, so addedCandidatesByLvl[i] exists
            // for every i.
            for (int i = deletedCandidatesByLvl.Count - 1; i >= 0; i--)
            {
                addedFinder.AddAddedCandidates(
                    addedCandidatesByLvl[i]);

                PotentialList<TreeChangedNode> deletedCandidates =
                    deletedCandidatesByLvl[i];
                // The level index is passed on as the number of levels to match: 2 on level 2, 0
                // on level 0.
                int nLvlsToMatch = i;

                // The passes widen in turn: renamed only, then same name only, then any. Each pass
                // enumerates the list again, which first drops the nodes matched in the previous
                // pass.
                MatchCandidates(
                  deletedCandidates,
                  nLvlsToMatch,
                  SameGitRevisionCandidateFinder.AllowedCandidates.RenamedOnly,
                  addedFinder,
                  nodeConverter);

                MatchCandidates(
                  deletedCandidates,
                  nLvlsToMatch,
                  SameGitRevisionCandidateFinder.AllowedCandidates.SameNameOnly,
                  addedFinder,
                  nodeConverter);

                MatchCandidates(
                  deletedCandidates,
                  nLvlsToMatch,
                  SameGitRevisionCandidateFinder.AllowedCandidates.Any,
                  addedFinder,
                  nodeConverter);

                // Level 0 is the last one, so there is no lower level to carry leftovers to.
                if (nLvlsToMatch == 0)
                    return;

                // AddRange enumerates the list, so the deleted nodes matched on this level are
                // dropped before the rest move down.
                deletedCandidatesByLvl[i - 1].AddRange(deletedCandidates);
            }
        }

        /// <summary>
        /// Removals go through DelayedRemove because the list is being enumerated at that moment.
        /// </summary>
        static void MatchCandidates(
            PotentialList<TreeChangedNode> deletedCandidates,
            int lvlsToMatch,
            SameGitRevisionCandidateFinder.AllowedCandidates allowed,
            SameGitRevisionCandidateFinder addedCandidateFinder,
            PlasticNodeConverter nodeConverter)
        {
            foreach (TreeChangedNode deleted in deletedCandidates)
            {
                if (IsOutOfDate(deleted))
                {
                    // A stale candidate leaves the list, so later passes and lower levels skip it.
                    deletedCandidates.DelayedRemove(deleted);
                    continue;
                }

                TreeChangedNode newMoved = addedCandidateFinder.FindAddedFor(
                    deleted, lvlsToMatch, allowed);

                if (newMoved == null)
                    continue;

                deletedCandidates.DelayedRemove(deleted);

                TreeChangedNode movedDir = nodeConverter.ConvertDeletedPlusAddedToMoved(
                    deleted, newMoved);

                // special case copied dirs...
                // because we take as added the first element in the directory
                // the addedFinder never finds the same revision again: a directory addition
                // was "consummed" assigning all files within to the same revision, so
                // the files are picked as addedCandidates instead
                if (movedDir.HasChildren)
                {
                    UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                        movedDir, nodeConverter);

                    MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(
                        movedDir, nodeConverter);
                }
            }
        }

        static bool IsOutOfDate(TreeChangedNode deleted)
        {
            // if the deleted processed parent inside the chg tree was removed
            // because it was a matched moved
            return deleted.Parent == null;
        }
    }
}
