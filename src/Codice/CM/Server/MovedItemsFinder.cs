/*
 * Walks a changed-node tree breadth-first and returns the item id of every node marked as a move
 * destination that has revision info, in visiting order; a null root yields an empty list.
 */
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server
{
    internal static class MovedItemsFinder
    {
        internal static IList<long> FindMovedItemIds(ChangedNode chgTree)
        {
            List<long> movedItemIds = new List<long>();

            if (chgTree == null)
                return movedItemIds;

            Queue<ChangedNode> nodes = new Queue<ChangedNode>();
            nodes.Enqueue(chgTree);

            while (nodes.Count > 0)
            {
                ChangedNode node = nodes.Dequeue();
                // A node without RevInfo adds no id, but its children are still queued and
                // checked.
                if (node.MovedDst && node.RevInfo != null)
                    movedItemIds.Add(node.RevInfo.ItemId);

                if (node.HasChildren)
                {
                    foreach (ChangedNode child in node.Children)
                        nodes.Enqueue(child);
                }
            }

            return movedItemIds;
        }
    }
}
