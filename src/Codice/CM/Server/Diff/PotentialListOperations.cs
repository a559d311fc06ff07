/*
 * Helpers that fill and prune PotentialList instances. Exploding a node adds all of its
 * descendants in depth-first pre-order. Each descendant gets a path built with CombineCmPath and
 * the item id of its direct parent. CleanExploded does the reverse by removing a node and its
 * descendants. The add helpers first decide whether a node goes in, then optionally explode it.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Diff
{
    internal static class PotentialListOperations
    {
        internal static void ExplodeList(
            List<TreeNodeWithPath> input,
            PotentialList output)
        {
            foreach (TreeNodeWithPath nodeWithPath in input)
            {
                ExplodeChildren(output, nodeWithPath);
            }
        }

        internal static void ExplodeChildren(
            PotentialList list, TreeNodeWithPath node)
        {
            if (!node.Node.HasChildren)
                return;

            foreach (TreeNode child in node.Node.Children)
            {
                // ParentItemId is taken from the direct parent's revision info, not from the node
                // that started the explosion.
                TreeNodeWithPath childWithPath = new TreeNodeWithPath(
                    MergePathOperations.CombineCmPath(node.Path, child.Name),
                    node.Node.RevInfo.ItemId,
                    child);

                // No containment check is made here, so a descendant already in the list is added
                // again, which moves it to the end.
                list.Add(childWithPath);
                ExplodeChildren(list, childWithPath);
            }
        }

        /// <summary>
        /// Recursion continues into the children even when the node itself was not in the list, so
        /// descendants are still removed.
        /// </summary>
        internal static void CleanExploded(PotentialList list, TreeNode node)
        {
            TreeNodeWithPath nodeWithPath = list.FindNode(node);

            if (nodeWithPath != null)
                list.Remove(nodeWithPath);

            if (!node.HasChildren)
                return;

            foreach (TreeNode child in node.Children)
            {
                CleanExploded(list, child);
            }
        }

        internal static void AddPotentialAdd(
            PotentialList potentialAdd,
            TreeNodeWithPath added,
            bool bExplode)
        {
            // An item that is already listed is skipped entirely, so its children are not exploded
            // a second time.
            if (potentialAdd.ContainsNode(added.Node))
                return;

            potentialAdd.Add(added);

            if (!bExplode)
                return;

            ExplodeChildren(potentialAdd, added);
        }

        internal static void AddPotentialDelete(
            PotentialList potentialDelete,
            string path,
            long parentItemId,
            TreeNode node,
            bool bExplode)
        {
            if (potentialDelete.ContainsNode(node))
                return;

            TreeNodeWithPath nodeWithPath = new TreeNodeWithPath(
                path, parentItemId, node);

            DoAddPotentialDelete(potentialDelete, nodeWithPath, bExplode);
        }

        /// <summary>
        /// Unlike AddPotentialDelete, this does not check whether the item is already listed.
        /// </summary>
        internal static void DoAddPotentialDelete(
            PotentialList potentialDelete,
            TreeNodeWithPath deleted,
            bool bExplode)
        {
            potentialDelete.Add(deleted);

            if (!bExplode)
                return;

            ExplodeChildren(potentialDelete, deleted);
        }
    }
}
