/*
 * Finds file moves with SimilarFileCandidateFinder, which is built from the diff options and the
 * cached downloader. It uses the same level scheme as the git-revision matcher: file candidates
 * are grouped by level, walked from the deepest level to 0, tried in three passes, and carried
 * down when unmatched. Each match only converts a file pair into a move, with no directory cleanup
 * or path matching afterwards.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedSimilarFilesMatcher
    {
        internal static void MatchSimilarFiles(
            TreeChangedNode chgTree,
            DiffOptions diffOptions,
            PlasticNodeConverter nodeConverter,
            IPlasticCachedDownloader plasticDataDownloader)
        {
            IList<PotentialList<TreeChangedNode>> addedCandidatesByLvl =
                new List<PotentialList<TreeChangedNode>>();
            IList<PotentialList<TreeChangedNode>> deletedCandidatesByLvl =
                new List<PotentialList<TreeChangedNode>>();

            MovedCandidatesSearcher.FillCandidates(
                chgTree, false, addedCandidatesByLvl, deletedCandidatesByLvl);

            // Both sides need candidates. This check also keeps EqualizeLastCandidatesLvl from
            // using a last level of -1.
            if (addedCandidatesByLvl.Count == 0)
                return;
            if (deletedCandidatesByLvl.Count == 0)
                return;

            MovedCandidatesSearcher.EqualizeLastCandidatesLvl(
                addedCandidatesByLvl, deletedCandidatesByLvl);

            SimilarFileCandidateFinder addedFinder =
                new SimilarFileCandidateFinder(diffOptions, plasticDataDownloader);

            for (int i = deletedCandidatesByLvl.Count - 1; i >= 0; i--)
            {
                addedFinder.AddAddedCandidates(addedCandidatesByLvl[i]);

                PotentialList<TreeChangedNode> deletedCandidates =
                    deletedCandidatesByLvl[i];
                int nLvlsToMatch = i;

                // The passes run from renamed with the same extension, to same name, to same
                // extension. A node matched in one pass is gone when the next pass enumerates the
                // list.
                MatchCandidates(
                    deletedCandidates,
                    nLvlsToMatch,
                    SimilarFileCandidateFinder.AllowedCandidates.RenamedWithSameExtensionOnly,
                    addedFinder,
                    nodeConverter);

                MatchCandidates(
                    deletedCandidates,
                    nLvlsToMatch,
                    SimilarFileCandidateFinder.AllowedCandidates.SameNameOnly,
                    addedFinder,
                    nodeConverter);

                MatchCandidates(
                    deletedCandidates,
                    nLvlsToMatch,
                    SimilarFileCandidateFinder.AllowedCandidates.SameExtensionOnly,
                    addedFinder,
                    nodeConverter);

                if (nLvlsToMatch == 0)
                    return;

                // Unmatched deleted files get another try one level lower. AddRange enumerates the
                // list, which drops this level's matches first.
                deletedCandidatesByLvl[i - 1].AddRange(deletedCandidates);
            }
        }

        /// <summary>
        /// Removals are delayed because the list is being enumerated. A matched node drops out at
        /// the list's next enumeration.
        /// </summary>
        static void MatchCandidates(
            PotentialList<TreeChangedNode> deletedCandidates,
            int lvlsToMatch,
            SimilarFileCandidateFinder.AllowedCandidates allowed,
            SimilarFileCandidateFinder addedCandidateFinder,
            PlasticNodeConverter nodeConverter)
        {
            foreach (TreeChangedNode deleted in deletedCandidates)
            {
                TreeChangedNode newMoved = addedCandidateFinder.FindAddedFor(
                    deleted, lvlsToMatch, allowed);

                if (newMoved == null)
                    continue;

                deletedCandidates.DelayedRemove(deleted);
                nodeConverter.ConvertDeletedPlusAddedToMoved(
                    deleted, newMoved);
            }
        }
    }
}
