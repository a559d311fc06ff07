/*
 * Reports the moves between a base tree and a later tree, limited to items under a given folder.
 * The move list is computed once, by diffing the base tree against the tree passed to the first
 * query, and then cached. Later queries reuse it whatever tree they pass, until Invalidate clears
 * it or InvalidateUnderItem prunes it. Before a result is returned, moves lying under another
 * moved directory in that result are dropped, so only the outermost ones remain.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Server.Diff;

namespace Codice.CM.Server.Merge
{
    internal class MovedNodeFinder
    {
        internal MovedNodeFinder(TreeNode baseTree)
        {
            mBaseTree = baseTree;
        }

        internal List<DiffMoved> GetMovedNodesUnderItem(
           TreeNode tree, object itemId, TreeNodeFinder nodeFinder)
        {
            return FilterMovedUnderPath(GetMoved(tree), itemId, nodeFinder);
        }

        internal void Invalidate()
        {
            mMoved = null;
        }

        internal void InvalidateUnderItem(object itemId, TreeNodeFinder nodeFinder)
        {
            if (mMoved == null)
                return;

            // Iterating backwards keeps the remaining indexes valid while entries are removed.
            // Nothing happens when no list is cached yet.
            for (int i = mMoved.Count - 1; i >= 0; i--)
            {
                Difference diff = mMoved[i];

                if (nodeFinder.IsItemUnderFolder(diff.ItemId, itemId))
                    mMoved.RemoveAt(i);
            }
        }

        private List<DiffMoved> FilterMovedUnderPath(
          List<DiffMoved> moved, object itemId, TreeNodeFinder nodeFinder)
        {
            List<DiffMoved> result = new List<DiffMoved>();

            if (moved == null || moved.Count == 0)
                return result;

            foreach (DiffMoved mov in moved)
            {
                if (nodeFinder.IsItemUnderFolder(mov.ItemId, itemId))
                    result.Add(mov);
            }

            // Example: if directory d and file d/f were both moved and both lie under the folder,
            // f is dropped because it is under the moved directory d.
            FilterMovesUnderMove(result, nodeFinder);

            return result;
        }

        private void FilterMovesUnderMove(
            List<DiffMoved> moved, TreeNodeFinder nodeFinder)
        {
            if (moved == null || moved.Count == 0)
                return;

            // Iterating backwards lets entries be removed without skipping the one that slides
            // into the freed index.
            for (int i = moved.Count - 1; i >= 0; i--)
            {
                if (IsMoveUnderAMove(moved[i], moved, nodeFinder))
                    moved.RemoveAt(i);
            }
        }

        private bool IsMoveUnderAMove(
            DiffMoved mv, List<DiffMoved> moved, TreeNodeFinder nodeFinder)
        {
            foreach (DiffMoved item in moved)
            {
                if (!item.IsDirectory)
                    continue;

                if (nodeFinder.IsItemUnderFolder(mv.ItemId, item.ItemId))
                    return true;
            }

            return false;
        }

        private List<DiffMoved> GetMoved(TreeNode tree)
        {
            if (mMoved == null)
            {
                DiffTree diffOperation = new DiffTree();
                diffOperation.Diff(mBaseTree, tree);
                mMoved = diffOperation.GetMoved();
            }

            return mMoved;
        }

        TreeNode mBaseTree;
        List<DiffMoved> mMoved;
    }
}
