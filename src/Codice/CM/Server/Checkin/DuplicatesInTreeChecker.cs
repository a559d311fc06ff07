/*
 * Walks a checkin result tree depth-first and throws CmItemLoadedTwiceOnTreeException as soon as
 * one item id appears on two nodes. One dictionary, shared by the whole walk, maps each visited
 * item id to its parent's item id, with null for the root. When a repeat is met, that dictionary
 * is climbed to rebuild the path of the first occurrence. The path of the new occurrence is its
 * parent's path plus its own name.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Checkin
{
    internal static class DuplicatesInTreeChecker
    {
        internal static void CheckDuplicatesOnTree(TreeNode fullCiResultTree)
        {
            // Filled during the walk. A parent is always registered before its children, so a
            // duplicate's parentId can already be resolved to a path.
            Dictionary<object, object> itemParents = new Dictionary<object, object>();

            CheckDuplicatesOnTree(
                fullCiResultTree,
                null,
                itemParents,
                fullCiResultTree);
        }

        static void CheckDuplicatesOnTree(
            TreeNode node,
            object parentId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            CheckIsDuplicated(node, parentId, itemParents, fullTree);

            if (!node.HasChildren)
                return;

            foreach (TreeNode childNode in node.Children)
            {
                CheckDuplicatesOnTree(
                    childNode,
                    node.ItemId,
                    itemParents,
                    fullTree);
            }
        }

        static void CheckIsDuplicated(
            TreeNode node,
            object parentId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            // The first node seen with an id keeps the entry. A repeat throws before Add, so Add
            // never meets an existing key.
            if (itemParents.ContainsKey(node.ItemId))
                ThrowDuplicatedItemError(node, parentId, itemParents, fullTree);

            itemParents.Add(node.ItemId, parentId);
        }

        static void ThrowDuplicatedItemError(
            TreeNode node,
            object parentId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            List<string> conflictPaths = new List<string>(2);
            conflictPaths.Add(GetItemPath(node.ItemId, itemParents, fullTree));
            conflictPaths.Add(GetItemPath(parentId, itemParents, fullTree) + "/" + node.Name);
            // Sorting makes the order of the two paths in the exception independent of the order
            // in which nodes were visited.
            conflictPaths.Sort();

            throw new CmItemLoadedTwiceOnTreeException(node.ItemId, conflictPaths[0], conflictPaths[1]);
        }

        static string GetItemPath(
            object itemId,
            Dictionary<object, object> itemParents,
            TreeNode fullTree)
        {
            Stack<object> treeIds = new Stack<object>();
            object currentId = itemId;

            // Climbs parent ids up to the root, collecting them on a stack, and an id with no
            // recorded parent yields an empty path. The root itself also yields an empty path, so
            // a duplicate directly under the root gets "/name".
            while (!currentId.Equals(fullTree.ItemId))
            {
                treeIds.Push(currentId);

                if (!itemParents.TryGetValue(currentId, out currentId))
                    return string.Empty;
            }

            string path = string.Empty;
            TreeNode currentNode = fullTree;

            while (treeIds.Count > 0)
            {
                currentId = treeIds.Pop();
                currentNode = currentNode.GetChildByItemId(currentId);

                if (currentNode == null)
                    return string.Empty;

                path = path + "/" + currentNode.Name;
            }

            return path;
        }
    }
}
