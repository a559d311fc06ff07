/*
 * Maps items moved in a change tree back to the paths they had before and after the move. Build
 * runs one breadth-first pass over the tree and indexes each child's parent in one of three maps,
 * depending on whether the child is a move source, a deleted node or anything else. It also
 * indexes each move-destination node. Both path lookups then climb these parent maps from a moved
 * node up to the root, prepending one name per level.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace SecurityManager.CheckPerm.SecuredPathPrunedTrees
{
    public class MovedPathFinder
    {
        /// <summary>
        /// A null tree yields an empty finder, so both lookups return null for every id. A
        /// duplicate item id in the tree makes Dictionary.Add throw here.
        /// </summary>
        public static MovedPathFinder Build(ChangedNode chgTree)
        {
            MovedPathFinder result = new MovedPathFinder();
            result.Initialize(chgTree);
            return result;
        }

        /// <summary>
        /// Starts from the source twin of the move destination and returns null if the id was never
        /// moved or any ancestor link is missing.
        /// </summary>
        public string GetSourcePath(long itemId)
        {
            ChangedNode dstMove;
            if (!mDstMovedByItemId.TryGetValue(itemId, out dstMove))
            {
                return null;
            }

            ChangedNode srcMove = dstMove.GetMoveReference();

            string srcPath = srcMove.Name;
            ChangedNode item = srcMove;
            while (item != null)
            {
                // The map is picked by the current node's flags, because Initialize filed each
                // node's parent in the map matching that node's own state.
                Dictionary<object, ChangedNode> parentDict =
                    item.Deleted ? mDeletedParentByItemId :
                    item.MovedSrc ? mSrcParentByItemId :
                    mParentByItemId;

                // Only the root maps to a null parent, so reaching null means the path is
                // complete, including the root's own name.
                if (!parentDict.TryGetValue(item.ItemId, out item))
                {
                    return null;
                }

                if (item == null)
                {
                    return srcPath;
                }

                // An ancestor that is itself a move destination is swapped for its source twin.
                // The rest of the climb then follows where that ancestor was before its move.
                if (item.MovedDst)
                {
                    item = item.GetMoveReference();
                }

                // For example, source "a.txt" under "old", under root "R", builds "old/a.txt" and
                // then "R/old/a.txt".
                srcPath = string.Format("{0}/{1}", item.Name, srcPath);
            }

            return srcPath;
        }

        /// <summary>
        /// Climbs only the plain parent map from the destination node, so the result is the item's
        /// location after the move.
        /// </summary>
        public string GetDestinationPath(long itemId)
        {
            ChangedNode dstMove;
            if (!mDstMovedByItemId.TryGetValue(itemId, out dstMove))
            {
                return null;
            }

            string dstPath = dstMove.Name;
            ChangedNode item = dstMove;
            while (item != null)
            {
                if (!mParentByItemId.TryGetValue(item.ItemId, out item))
                {
                    return null;
                }

                if (item == null)
                {
                    return dstPath;
                }

                dstPath = string.Format("{0}/{1}", item.Name, dstPath);
            }

            return dstPath;
        }

        private MovedPathFinder()
        {
        }

        /// <summary>
        /// Move-source children are filed by parent but not enqueued, so nodes below them are not
        /// indexed. Deleted children are still traversed.
        /// </summary>
        private void Initialize(ChangedNode tree)
        {
            if (tree == null)
            {
                return;
            }

            Queue<ChangedNode> queue = new Queue<ChangedNode>();
            queue.Enqueue(tree);

            // The null parent entry marks the root and stops both upward walks.
            mParentByItemId.Add(tree.ItemId, null);

            while (queue.Count > 0)
            {
                ChangedNode item = queue.Dequeue();

                if (item.MovedDst)
                {
                    // Keyed by RevInfo.ItemId, which is the id callers pass to both lookups.
                    mDstMovedByItemId.Add(item.RevInfo.ItemId, item);
                }

                if (!item.HasChildren)
                {
                    continue;
                }

                foreach (ChangedNode child in item.Children)
                {
                    if (child.MovedSrc)
                    {
                        mSrcParentByItemId.Add(child.ItemId, item);
                    }
                    else
                    {
                        queue.Enqueue(child);
                        if (child.Deleted)
                        {
                            mDeletedParentByItemId.Add(child.ItemId, item);
                        }
                        else
                        {
                            mParentByItemId.Add(child.ItemId, item);
                        }
                    }
                }
            }
        }

        private Dictionary<object, ChangedNode> mParentByItemId = new Dictionary<object, ChangedNode>();
        private Dictionary<long, ChangedNode> mDstMovedByItemId = new Dictionary<long, ChangedNode>();
        private Dictionary<object, ChangedNode> mSrcParentByItemId = new Dictionary<object, ChangedNode>();
        private Dictionary<object, ChangedNode> mDeletedParentByItemId = new Dictionary<object, ChangedNode>();
    }
}
