/*
 * Extends TreeDependenciesChecker so that, after an add, delete or move is applied, the
 * difference's path is rebuilt from the item maps mNodeByItem and mParentItemIdByItem. Delete and
 * move read the old path before the base applies the operation, while the item still sits at its
 * source location. Add and the move destination read the path afterwards, so they reflect the
 * updated tree. If the base rejects an operation, the path is left unchanged.
 */
using System.Collections.Generic;

using Codice.CM.Common.Merge;
using Codice.CM.Common.Tree;
using Codice.CM.Common.Tree.Partial;
using Codice.CM.Server.Merge;

namespace Codice.CM.Server.Diff
{
    public class DiffTreeDependenciesChecker : TreeDependenciesChecker
    {
        public DiffTreeDependenciesChecker(TreeNode baseTree) :
            base(baseTree)
        {
        }

        protected override bool TryApplyAdd(Difference op, out string error)
        {
            if (!base.TryApplyAdd(op, out error))
            {
                return false;
            }

            op.SetPath(GetItemPath(op.ItemId, op.Path));

            return true;
        }

        protected override bool TryApplyDelete(Difference op, out string error)
        {
            string opPath = GetItemPath(op.ItemId, op.Path);

            if (!base.TryApplyDelete(op, out error))
            {
                return false;
            }

            op.SetPath(opPath);

            return true;
        }

        protected override bool TryApplyMove(DiffMoved op, out string error)
        {
            string sourcePath = GetItemPath(op.ItemId, op.Path);

            if (!base.TryApplyMove(op, out error))
            {
                return false;
            }

            op.SetSourcePath(sourcePath);
            op.SetPath(GetItemPath(op.ItemId, op.Path));

            return true;
        }

        /// <summary>
        /// Walks parent links from the item upward, collecting names, then reverses them and joins
        /// them with "/". For example, c whose parent is b, whose parent is a, whose parent id is
        /// null, gives "a/b/c". If any item on the chain is missing from either map, the given
        /// default path is returned.
        /// </summary>
        string GetItemPath(object itemId, string defaultPath)
        {
            List<string> path = new List<string>();

            while (itemId != null)
            {
                TreeNode node;

                if (!mNodeByItem.TryGetValue(itemId, out node))
                {
                    return defaultPath;
                }

                path.Add(node.Name);

                object parentItemId;

                if (!mParentItemIdByItem.TryGetValue(itemId, out parentItemId))
                {
                    return defaultPath;
                }

                itemId = parentItemId;
            }

            path.Reverse();
            return string.Join("/", path.ToArray());
        }
    }
}
