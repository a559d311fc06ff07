/*
 * Immutable value that bundles a tree node with a path string and a list of relative parent item
 * ids. The readonly fields hold the references passed in, so the list is shared with the caller,
 * not copied.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Tree;

namespace Codice.CM.Server.Merge
{
    internal struct ItemVirtualTreeInfo
    {
        internal readonly TreeNode Tree;
        internal readonly String Path;
        internal readonly List<long> RelativeParentItemIds;

        internal ItemVirtualTreeInfo(
            TreeNode tree,
            String path,
            List<long> relativeParentItemIds)
        {
            Tree = tree;
            Path = path;
            RelativeParentItemIds = relativeParentItemIds;
        }
    }
}
