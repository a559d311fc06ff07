/*
 * Fills in the RevisionMerges of each merge link of a pulled commit. For every link it loads the
 * source changeset's tree and indexes both that tree and the parent tree as item id to revision
 * id. It then walks the change tree breadth-first and lets GetChange decide, node by node, whether
 * that node's change came from the source. The parent index is built once and shared by all links,
 * and the change tree is only read.
 */
using System.Collections.Generic;

using Codice.Client.BaseCommands.Import;
using Codice.Client.Commands.Tree;
using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.Client.BaseCommands.Sync.Pull.Trees
{
    /// <summary>
    /// Records, in each merge link of a pulled merge commit, which items of the change tree came
    /// from the merge source: items copied or replaced with a source revision, items moved as in
    /// the source, and changed files whose item the source also changed.
    /// </summary>
    public static class GitRevisionMergesCalculator
    {
        public static void CalculateRevisionMerges(
            TreeChangedNode chgTree,
            TreeNode parentTree,
            PendingMergeLink[] mergeLinks,
            TreeLoader treeLoader)
        {
            // parentTree may be null. GetRevisionsByItem then returns an empty map, and no changed
            // file counts as already equal in the parent.
            if (chgTree == null || mergeLinks == null)
                return;

            Dictionary<long, long> parentRevByItem = GetRevisionsByItem(parentTree);

            foreach (PendingMergeLink mergeLink in mergeLinks)
            {
                // A link whose source tree cannot be loaded keeps its RevisionMerges untouched.
                TreeNode sourceTree = treeLoader.LoadTree(mergeLink.SourceChangesetId);
                if (sourceTree == null)
                    continue;

                Dictionary<long, long> sourceRevByItem = GetRevisionsByItem(sourceTree);

                List<MergeChange> changes = new List<MergeChange>();
                CollectChanges(chgTree, parentRevByItem, sourceRevByItem, changes);

                // When no change matched, the link keeps its earlier value rather than getting an
                // empty array.
                if (changes.Count > 0)
                    mergeLink.RevisionMerges = changes.ToArray();
            }
        }

        static void CollectChanges(
            TreeChangedNode chgTree,
            Dictionary<long, long> parentRevByItem,
            Dictionary<long, long> sourceRevByItem,
            List<MergeChange> changes)
        {
            Queue<TreeChangedNode> pending = new Queue<TreeChangedNode>();
            pending.Enqueue(chgTree);

            while (pending.Count > 0)
            {
                TreeChangedNode node = pending.Dequeue();

                MergeChange change = GetChange(node, parentRevByItem, sourceRevByItem);
                if (change != null)
                    changes.Add(change);

                if (!node.HasChildren)
                    continue;

                foreach (TreeChangedNode child in node.Children)
                    pending.Enqueue(child);
            }
        }

        static MergeChange GetChange(
            TreeChangedNode node,
            Dictionary<long, long> parentRevByItem,
            Dictionary<long, long> sourceRevByItem)
        {
            // Nodes without a revision and xlinked nodes never count, and neither does an item the
            // source tree doesn't hold.
            if (node.RevInfo == null || node.Xlinked)
                return null;

            long itemId = node.RevInfo.ItemId;
            long sourceRevId;
            if (!sourceRevByItem.TryGetValue(itemId, out sourceRevId))
                return null;

            if (node.Copied)
            {
                // A copy counts only when it copied exactly the source's revision of the item. For
                // example, item 7 copied at revision 120 matches a source holding 7 at 120, but
                // not one holding it at 118.
                if (sourceRevId != node.RevInfo.Id)
                    return null;

                return new MergeChange(itemId, sourceRevId,
                    node.Replaced ? MergeChangeType.Replaced : MergeChangeType.Copied);
            }

            // A moved item counts whenever the source holds the item, whatever revision it has
            // there.
            if (node.MovedDst)
                return new MergeChange(itemId, sourceRevId, MergeChangeType.Moved);

            if (node.Normal && node.CheckedOut && !node.IsDirectory())
            {
                long parentRevId;
                // A changed file whose parent already had the source's revision is not a merge,
                // because the source brought nothing new. When the parent lacks the item, the
                // change counts.
                if (parentRevByItem.TryGetValue(itemId, out parentRevId) && parentRevId == sourceRevId)
                    return null;

                return new MergeChange(itemId, sourceRevId, MergeChangeType.Merged);
            }

            return null;
        }

        static Dictionary<long, long> GetRevisionsByItem(TreeNode tree)
        {
            Dictionary<long, long> result = new Dictionary<long, long>();
            if (tree == null)
                return result;

            Stack<TreeNode> pending = new Stack<TreeNode>();
            pending.Push(tree);

            while (pending.Count > 0)
            {
                TreeNode node = pending.Pop();

                // An item met twice keeps the revision of the node popped last.
                if (node.RevInfo != null)
                    result[node.RevInfo.ItemId] = node.RevInfo.Id;

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    pending.Push(child);
            }

            return result;
        }
    }
}
