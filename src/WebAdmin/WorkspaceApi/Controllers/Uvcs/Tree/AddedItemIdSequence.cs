using System;
using System.Collections.Generic;
using Codice.CM.Common.Tree;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree
{
    // The sequence of non assigned RevInfo.Item values
    // in a WorkspaceTreeChangedNode. It should be built
    // once no operation that involves adding a new item
    // has been applied on the tree.
    public class AddedItemIdSequence
    {
        /// <summary>
        /// The next id GetNext hands out. Ids only decrease.
        /// </summary>
        long mId;

        AddedItemIdSequence(long id)
        {
            mId = id;
        }

        public static AddedItemIdSequence Build(
            WorkspaceTreeChangedNode chgTree)
        {
            // Added item ids are negative. The start is one below the lowest added id found, and
            // never above -10.
            long result = -10;

            if(!chgTree.HasChildren)
                return new AddedItemIdSequence(result);

            Queue<WorkspaceTreeChangedNode> pendingToTraverse =
                new Queue<WorkspaceTreeChangedNode>();

            pendingToTraverse.Enqueue(chgTree);

            while (pendingToTraverse.Count > 0)
            {
                WorkspaceTreeChangedNode currentLevel = pendingToTraverse.Dequeue();

                foreach (WorkspaceTreeChangedNode child in currentLevel.Children)
                {
                    // Deleted and moved-source nodes are skipped together with their whole
                    // subtrees.
                    if (child.Deleted)
                        continue;

                    if (child.MovedSrc)
                        continue;

                    if (child.Added)
                        result = Math.Min(child.RevInfo.ItemId - 1, result);

                    if (child.HasChildren)
                        pendingToTraverse.Enqueue(child);
                }
            }

            return new AddedItemIdSequence(result);
        }

        /// <summary>
        /// Returns the current value, then lowers it by one.
        /// </summary>
        public long GetNext()
        {
            return mId--;
        }
    }
}
