/*
 * Matches deleted tree nodes with added tree nodes that map to the same Git revision. Callers
 * first register added nodes with AddAddedCandidates, which looks up each node's Git revision in
 * the supplied map. It indexes the node either as the only one for that revision or in a list when
 * several share it. FindAddedFor then translates a deleted node's revision id to a Git revision
 * and picks a candidate under the requested name, parent and level rules. It removes that
 * candidate from the index, so the same added node is not returned twice. Candidates whose Parent
 * is null are dropped lazily, when their revision is looked up.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal class SameGitRevisionCandidateFinder
    {
        /// <summary>
        /// Selects the rule in IsValidCandidate: SameNameOnly requires equal names, RenamedOnly
        /// requires the same parent node and skips the name and level checks, and Any applies only
        /// the type and level checks.
        /// </summary>
        internal enum AllowedCandidates
        {
            SameNameOnly,
            RenamedOnly,
            Any
        }

        /// <summary>
        /// Maps each added node to its Git revision; nodes absent from this map are never indexed
        /// as candidates.
        /// </summary>
        private readonly Dictionary<TreeChangedNode, string> mGitRevisionByChgNode;
        private readonly IRevisionTranslator mRevTranslator;

        /// <summary>
        /// Git revisions that have exactly one pending added node; a revision is kept in at most
        /// one of this map and mMultipleCandidatesByGitRev.
        /// </summary>
        private readonly Dictionary<string, TreeChangedNode> mUniqueCandidateByGitRev =
            new Dictionary<string, TreeChangedNode>();

        /// <summary>
        /// Git revisions shared by two or more added nodes when they were registered; the lists
        /// shrink as FindAddedFor hands out or drops nodes, and an entry is removed once its list
        /// is empty.
        /// </summary>
        private readonly Dictionary<string, IList<TreeChangedNode>> mMultipleCandidatesByGitRev =
            new Dictionary<string, IList<TreeChangedNode>>();

        internal SameGitRevisionCandidateFinder(
            Dictionary<TreeChangedNode, string> gitRevisionByChgNode,
            IRevisionTranslator revTranslator)
        {
            mGitRevisionByChgNode = gitRevisionByChgNode;
            mRevTranslator = revTranslator;
        }

        internal void AddAddedCandidates(IEnumerable<TreeChangedNode> addedCandidates)
        {
            foreach (TreeChangedNode addedCandidate in addedCandidates)
            {
                // Added nodes without a known Git revision cannot be matched, so they are skipped.
                if (!mGitRevisionByChgNode.TryGetValue(addedCandidate, out string gitRevision))
                    continue;

                // A revision already promoted to a list just gets one more entry.
                if (mMultipleCandidatesByGitRev.TryGetValue(
                        gitRevision, out IList<TreeChangedNode> gitRevItems))
                {
                    gitRevItems.Add(addedCandidate);
                    continue;
                }

                if (!mUniqueCandidateByGitRev.TryGetValue(
                        gitRevision, out TreeChangedNode alreadyAddedCandidate))
                {
                    mUniqueCandidateByGitRev.Add(gitRevision, addedCandidate);
                    continue;
                }

                // Second node for a revision is promoted to a list; e.g. adding A then B with
                // revision r leaves nothing for r in the unique map and [A, B] in the multiple
                // map, and a third node C is appended by the branch above.
                gitRevItems = new List<TreeChangedNode>();
                gitRevItems.Add(alreadyAddedCandidate);
                gitRevItems.Add(addedCandidate);

                mMultipleCandidatesByGitRev.Add(gitRevision, gitRevItems);
                mUniqueCandidateByGitRev.Remove(gitRevision);
            }
        }

        /// <summary>
        /// Returns the added node to pair with deleted, or null, and consumes the returned node so
        /// later calls cannot get it again.
        /// </summary>
        internal TreeChangedNode FindAddedFor(
            TreeChangedNode deleted,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            // The deleted node's revision id is turned into its foreign revision so it shares the
            // key space of the added nodes.
            string gitRev = mRevTranslator.GetForeignRevision(deleted.RevInfo.Id);

            if (mUniqueCandidateByGitRev.TryGetValue(
                    gitRev, out TreeChangedNode candidate))
            {
                // A candidate with no parent is dropped from the index for good, and this call
                // returns without trying anything else.
                if (IsOutOfDateCandidate(candidate))
                {
                    mUniqueCandidateByGitRev.Remove(gitRev);
                    return null;
                }

                // A candidate that fails the rules stays indexed, so a later call with other rules
                // or another deleted node can still take it.
                if (!IsValidCandidate(
                        deleted, candidate, lvlsToMatch, allowed))
                    return null;

                mUniqueCandidateByGitRev.Remove(gitRev);
                return candidate;
            }

            if (!mMultipleCandidatesByGitRev.TryGetValue(gitRev, out IList<TreeChangedNode> candidates))
                return null;

            // Filtering changes the stored list itself, so out-of-date nodes are gone for later
            // calls too.
            FilterOutOfDateCandidates(candidates);

            if (candidates.Count == 0)
            {
                mMultipleCandidatesByGitRev.Remove(gitRev);
                return null;
            }

            candidate = GetBestCandidate(
                deleted, candidates, lvlsToMatch, allowed);

            if (candidate == null)
                return null;

            // Only the chosen node leaves the list; the other valid ones remain for other deleted
            // nodes.
            candidates.Remove(candidate);

            if (candidates.Count == 0)
                mMultipleCandidatesByGitRev.Remove(gitRev);

            return candidate;
        }

        static void FilterOutOfDateCandidates(IList<TreeChangedNode> gitRevCandidates)
        {
            for (int i = gitRevCandidates.Count - 1; i >= 0; i--)
            {
                if (IsOutOfDateCandidate(gitRevCandidates[i]))
                    gitRevCandidates.RemoveAt(i);
            }
        }

        /// <summary>
        /// An added node whose Parent is null is treated as no longer usable as a match.
        /// </summary>
        static bool IsOutOfDateCandidate(TreeChangedNode added)
        {
            return added.Parent == null;
        }

        /// <summary>
        /// Narrows the valid candidates step by step and returns the first survivor: directories
        /// take the first valid one, files prefer the same revision type, then the same extension
        /// compared case-insensitively. E.g. deleted text file a.txt against valid [b.bin binary,
        /// c.TXT text, d.txt text]: same type leaves [c.TXT, d.txt], same extension keeps both, so
        /// c.TXT wins.
        /// </summary>
        static TreeChangedNode GetBestCandidate(
            TreeChangedNode deleted,
            IList<TreeChangedNode> gitRevCandidates,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            IList<TreeChangedNode> candidates = new List<TreeChangedNode>();

            foreach (TreeChangedNode item in gitRevCandidates)
            {
                if (IsValidCandidate(deleted, item, lvlsToMatch, allowed))
                    candidates.Add(item);
            }

            if (candidates.Count == 0)
                return null;

            if (candidates.Count == 1 || deleted.IsDirectory())
                return candidates[0];

            IList<TreeChangedNode> sameTypeCandidates = GetSameTypeCandidates(deleted, candidates);

            // If no candidate has the same type, the whole valid list goes on to the extension
            // step.
            if (sameTypeCandidates.Count > 0)
            {
                if (sameTypeCandidates.Count == 1)
                    return sameTypeCandidates[0];

                candidates = sameTypeCandidates;
            }

            IList<TreeChangedNode> sameExtensionCandidates = GetSameExtensionCandidates(deleted, candidates);

            if (sameExtensionCandidates.Count > 0)
                return sameExtensionCandidates[0];

            return candidates[0];
        }

        static IList<TreeChangedNode> GetSameTypeCandidates(
            TreeChangedNode deleted, IList<TreeChangedNode> candidates)
        {
            IList<TreeChangedNode> result = new List<TreeChangedNode>();

            foreach (TreeChangedNode candidate in candidates)
            {
                if (deleted.RevInfo.Type != candidate.RevInfo.Type)
                    continue;

                result.Add(candidate);
            }

            return result;
        }

        static IList<TreeChangedNode> GetSameExtensionCandidates(
            TreeChangedNode deleted, IList<TreeChangedNode> candidates)
        {
            string extension = ExtensionProvider.GetExtension(deleted.Name);
            IList<TreeChangedNode> result = new List<TreeChangedNode>();

            foreach (TreeChangedNode candidate in candidates)
            {
                if (!System.StringComparer.InvariantCultureIgnoreCase.Equals(
                        extension, ExtensionProvider.GetExtension(candidate.Name)))
                    continue;

                result.Add(candidate);
            }

            return result;
        }

        static bool IsValidCandidate(
            TreeChangedNode deleted,
            TreeChangedNode added,
            int lvlsToMatch,
            AllowedCandidates allowed)
        {
            // Type compatibility is checked first, in every mode.
            if (!GitNodeTypeComparer.AreCompatibleNodeTypes(deleted, added))
                return false;

            // RenamedOnly means the same parent node, whatever the names or the level setting.
            if (allowed == AllowedCandidates.RenamedOnly)
                return deleted.Parent == added.Parent;

            if (allowed == AllowedCandidates.SameNameOnly
                && deleted.Name != added.Name)
                return false;

            // Zero levels means parent names are not compared.
            if (lvlsToMatch == 0)
                return true;

            // Otherwise the calculator must report exactly lvlsToMatch matched parent-name levels.
            return lvlsToMatch == MatchedParentNameLvlsCalculator
                .GetMatchedParentNameLvls(deleted, added, lvlsToMatch);
        }
    }
}
