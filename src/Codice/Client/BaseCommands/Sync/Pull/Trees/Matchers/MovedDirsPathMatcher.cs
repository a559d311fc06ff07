/*
 * Inside a directory that has become a move, pairs each deleted child with an added sibling of the
 * same name and a compatible node type, and turns each pair into a move. Every subdirectory that
 * becomes a move this way is queued and handled the same way. Processed directories are stacked.
 * Once the queue is empty, the cleaner runs on them in reverse order, so directories found later
 * are cleaned before those found earlier.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    public static class MovedDirsPathMatcher
    {
        public static void MatchMovedDirectoryContentByPath(
            TreeChangedNode mvDir, PlasticNodeConverter converter)
        {
            // A moved directory without children has nothing to pair.
            if (!mvDir.HasChildren)
                return;

            Queue<TreeChangedNode> pendingMovedDirectories =
                new Queue<TreeChangedNode>();
            pendingMovedDirectories.Enqueue(mvDir);

            Stack<TreeChangedNode> processed =
                new Stack<TreeChangedNode>();

            while (pendingMovedDirectories.Count > 0)
            {
                TreeChangedNode dir = pendingMovedDirectories.Dequeue();
                // Matching may enqueue newly moved subdirectories onto this same queue, which
                // keeps the loop running until the whole moved subtree is covered.
                MatchDirectoryAddedChildrenByName(dir, converter, pendingMovedDirectories);
                processed.Push(dir);
            }

            // Cleaning waits until all matching is done, so no directory is cleaned while its
            // descendants can still be converted.
            while (processed.Count > 0)
            {
                TreeChangedNode dir = processed.Pop();
                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(dir, converter);
            }
        }

        static void MatchDirectoryAddedChildrenByName(
            TreeChangedNode mvDir,
            PlasticNodeConverter converter,
            Queue<TreeChangedNode> pendingMovedDirs)
        {
            IList<Match> matches = CalculateMatches(mvDir);

            if (matches.Count == 0)
                return;

            ConvertToMoved(matches, converter, pendingMovedDirs);
        }

        /// <summary>
        /// A resulting directory that has children is queued so that its own contents are matched
        /// next.
        /// </summary>
        static void ConvertToMoved(
            IList<Match> matches,
            PlasticNodeConverter converter,
            Queue<TreeChangedNode> pendingMovedDirs)
        {
            foreach (Match match in matches)
            {
                TreeChangedNode mvDir = converter.ConvertDeletedPlusAddedToMoved(
                    match.Deleted, match.Added);

                if (mvDir.IsDirectory() && mvDir.HasChildren)
                    pendingMovedDirs.Enqueue(mvDir);
            }
        }

        /// <summary>
        /// All matches are collected before any conversion runs, so no conversion happens while
        /// Children is being enumerated. A directory with a deleted child "src" and an added child
        /// "src" of compatible type yields one match.
        /// </summary>
        static IList<Match> CalculateMatches(TreeChangedNode mvDir)
        {
            IList<Match> result = new List<Match>();

            Dictionary<string, TreeChangedNode> addedChlildrenByName =
                GetAddedChildrenByName(mvDir);

            if (addedChlildrenByName.Count == 0)
                return result;

            foreach (TreeChangedNode chg in mvDir.Children)
            {
                // We only want to match removed nodes, renamed ones
                // should be handled as changed ones.
                // Xlinks do not have the name field far from being reliable...

                if (!chg.Deleted)
                    continue;

                if (chg.Xlinked)
                    continue;

                TreeChangedNode addedMatch;

                if (!addedChlildrenByName.TryGetValue(
                        chg.Name, out addedMatch))
                    continue;

                if (!GitNodeTypeComparer.AreCompatibleNodeTypes(
                        addedMatch, chg))
                    continue;

                result.Add(new Match(addedMatch, chg));
            }

            return result;
        }

        /// <summary>
        /// Dictionary.Add throws if two added children share a name.
        /// </summary>
        static Dictionary<string, TreeChangedNode> GetAddedChildrenByName(
            TreeChangedNode mvDir)
        {
            Dictionary<string, TreeChangedNode> result =
                new Dictionary<string, TreeChangedNode>();

            foreach (TreeChangedNode chg in mvDir.Children)
            {
                if (!chg.Added)
                    continue;

                result.Add(chg.Name, chg);
            }

            return result;
        }

        /// <summary>
        /// Pairs an added child and a deleted child of the same directory that have the same name.
        /// </summary>
        class Match
        {
            internal readonly TreeChangedNode Added;
            internal readonly TreeChangedNode Deleted;

            internal Match(TreeChangedNode added, TreeChangedNode deleted)
            {
                Added = added;
                Deleted = deleted;
            }
        }
    }
}
