using System.Collections.Generic;

namespace Codice.CM.Common.Merge
{
    /// <summary>
    /// Works out where a difference has to be applied (or undone) in a tree that earlier
    /// operations may already have changed. The path recorded in the difference is used while it
    /// still leads to the item (or, for an item that is not in the tree, while its parent path
    /// still leads to the parent); otherwise the current path is asked to the finder. Every method
    /// returns null when the item, or the parent it goes under, is not in the tree.
    /// </summary>
    public class MergePathResolver
    {
        public interface IPathFinder
        {
            string GetItemPath(object itemId);

            bool IsValidPathForItem(string cmPath, object itemId);

            List<string> GetValidPathsForItems(
                List<string> itemCmPaths, List<object> itemIds);
        }

        public MergePathResolver(IPathFinder finder)
        {
            mFinder = finder;
        }

        /// <summary>
        /// An added item is not in the tree yet, so its path is built under its parent. Any other
        /// difference is applied where the item is now.
        /// </summary>
        public string GetDifferencePath(Difference diff)
        {
            if (diff.Status == Difference.DiffNodeStatus.Added)
                return GetPathUnderParent(diff.Path, diff.ParentItemId);

            return GetItemPath(diff.Path, diff.ItemId);
        }

        /// <summary>
        /// Undoing a delete puts the item back under its parent. Undoing any other difference
        /// starts from where the item is now.
        /// </summary>
        public string GetDifferencePathToUndo(Difference diff)
        {
            if (diff.Status == Difference.DiffNodeStatus.Deleted)
                return GetPathUnderParent(diff.Path, diff.ParentItemId);

            return GetItemPath(diff.Path, diff.ItemId);
        }

        /// <summary>
        /// Before the move is applied the item is at its source.
        /// </summary>
        public string GetMovedSrcPath(DiffMoved moved)
        {
            return GetItemPath(moved.SrcPath, moved.ItemId);
        }

        public string GetMovedDstPath(DiffMoved moved)
        {
            return GetPathUnderParent(moved.DstPath, moved.DstParentItemId);
        }

        /// <summary>
        /// Undoing a move takes the item back under its source parent.
        /// </summary>
        public string GetMovedSrcPathToUndo(DiffMoved moved)
        {
            return GetPathUnderParent(moved.SrcPath, moved.SrcParentItemId);
        }

        /// <summary>
        /// Before the move is undone the item is at its destination.
        /// </summary>
        public string GetMovedDstPathToUndo(DiffMoved moved)
        {
            return GetItemPath(moved.DstPath, moved.ItemId);
        }

        string GetItemPath(string recordedPath, object itemId)
        {
            if (!string.IsNullOrEmpty(recordedPath) && mFinder.IsValidPathForItem(recordedPath, itemId))
                return recordedPath;

            return mFinder.GetItemPath(itemId);
        }

        string GetPathUnderParent(string recordedPath, long parentItemId)
        {
            string name = MergePathOperations.GetName(recordedPath);
            string recordedParentPath = MergePathOperations.GetParent(recordedPath);

            string parentPath = GetItemPath(recordedParentPath, parentItemId);

            if (parentPath == null)
                return null;

            return MergePathOperations.CombineCmPath(parentPath, name);
        }

        readonly IPathFinder mFinder;
    }
}
