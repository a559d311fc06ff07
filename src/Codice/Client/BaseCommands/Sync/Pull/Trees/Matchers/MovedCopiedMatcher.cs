/*
 * Turns each pair of a deleted node and a simple-copied node sharing an ItemId into a single moved
 * node. Deleted nodes are first indexed by ItemId. Simple-copied nodes are then taken from the
 * deepest level upward, and each deleted entry is consumed by at most one copy. When the new move
 * is a directory, the unneeded moved children under it are cleaned and its contents are matched by
 * path.
 */
using System.Collections.Generic;

using Codice.Client.Commands.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees.Matchers
{
    internal static class MovedCopiedMatcher
    {
        internal static void MatchCopiedByItemId(
            TreeChangedNode chgTree,
            PlasticNodeConverter nodeConverter)
        {
            Dictionary<long, TreeChangedNode> deletedNodesByItemId =
                GetDeletedNodesByItemId(chgTree);

            // With nothing deleted no pair can exist, so the second tree walk is skipped.
            if (deletedNodesByItemId.Count == 0)
                return;

            // The nodes were pushed in breadth-first order, so popping yields the deepest nodes
            // first.
            Stack<TreeChangedNode> simpleCopiedStack = GetSimpleCopiedFromLeafToRoot(chgTree);

            // This is O(n), as we use the hash of deletes and we just iterate
            // and pop from the stack. We cannot modify a tree while iterating
            // over it...

            while (simpleCopiedStack.Count > 0)
            {
                TreeChangedNode simpleCopied = simpleCopiedStack.Pop();

                TreeChangedNode deletedForSimpleCopied;
                if (!deletedNodesByItemId.TryGetValue(
                        simpleCopied.RevInfo.ItemId, out deletedForSimpleCopied))
                    continue;

                // Removing the entry keeps a later copy with the same ItemId from pairing with the
                // same deleted node.
                deletedNodesByItemId.Remove(simpleCopied.RevInfo.ItemId);

                TreeChangedNode newMoved = nodeConverter.ConvertDeletedPlusCopiedToMoved(
                    deletedForSimpleCopied, simpleCopied);

                if (newMoved.IsDirectory())
                {
                    UnneededMovedChildrenCleaner.CleanUnneedMovedUnderDirectory(
                        newMoved, nodeConverter);
                    MovedDirsPathMatcher.MatchMovedDirectoryContentByPath(
                        newMoved, nodeConverter);
                }
            }
        }

        /// <summary>
        /// Added and simple-copied nodes end the walk for their subtree, so deletions under them
        /// are not indexed. Non-xlink deleted nodes are keyed by ItemId, and Dictionary.Add throws
        /// if two of them share one.
        /// </summary>
        static Dictionary<long, TreeChangedNode> GetDeletedNodesByItemId(
            TreeChangedNode chgTree)
        {
            Dictionary<long, TreeChangedNode> result =
                new Dictionary<long, TreeChangedNode>();
            Queue<TreeChangedNode> queue = new Queue<TreeChangedNode>();
            queue.Enqueue(chgTree);

            while (queue.Count > 0)
            {
                TreeChangedNode chg = queue.Dequeue();

                if (chg.Added || chg.SimpleCopied)
                    continue;

                if (chg.Deleted && !chg.Xlinked)
                    result.Add(chg.RevInfo.ItemId, chg);

                if (chg.HasChildren)
                {
                    foreach (TreeChangedNode child in chg.Children)
                        queue.Enqueue(child);
                }
            }

            return result;
        }

        /// <summary>
        /// Deleted subtrees are not walked. Simple-copied nodes elsewhere are pushed in
        /// breadth-first order.
        /// </summary>
        static Stack<TreeChangedNode> GetSimpleCopiedFromLeafToRoot(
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

                if (chg.SimpleCopied)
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
