/*
 * Pairs added directories with deleted directories whose contents are similar within
 * allowedChangesPerUnit, and turns each pair into a move. Added directories are handled from the
 * deepest upward. Each new move has its unneeded moved children cleaned and its contents matched
 * by path.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedSimilarDirectoriesMatcher
    {
        internal static void MatchSimilarDirectories(
            TreeChangedNode chgTree,
            double allowedChangesPerUnit,
            PlasticNodeConverter nodeConverter)
        {
            // We need to start from the bottom leaf up
            Stack<TreeChangedNode> stack =
                GetAddedDirectoriesFromLeafToRoot(chgTree);

            while (stack.Count > 0)
            {
                TreeChangedNode added = stack.Pop();
                TreeChangedNode deleted = SimilarDirectoryCandidateFinder.FindDeletedFor(
                    added, allowedChangesPerUnit);

                // A directory for which the finder returns no deleted match stays added.
                if (deleted == null)
                    continue;

                TreeChangedNode newMoved = nodeConverter.ConvertDeletedPlusAddedToMoved(
                    deleted, added);

                UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                    newMoved, nodeConverter);

                MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(
                    newMoved, nodeConverter);
            }
        }

        /// <summary>
        /// Only added directories with children are collected, and deleted subtrees are not walked.
        /// Pushing in breadth-first order makes the stack pop the deepest directories first.
        /// </summary>
        static Stack<TreeChangedNode> GetAddedDirectoriesFromLeafToRoot(
            TreeChangedNode chgTree)
        {
            Stack<TreeChangedNode> result =
                new Stack<TreeChangedNode>();
            Queue<TreeChangedNode> queue = new Queue<TreeChangedNode>();
            queue.Enqueue(chgTree);

            while (queue.Count > 0)
            {
                TreeChangedNode chg = queue.Dequeue();
                if (chg.Deleted)
                    continue;

                if (chg.Added && chg.HasChildren)
                    result.Push(chg);

                if (chg.HasChildren)
                {
                    foreach (TreeChangedNode child in chg.Children)
                        queue.Enqueue(child);
                }
            }

            return result;
        }
    }
}
