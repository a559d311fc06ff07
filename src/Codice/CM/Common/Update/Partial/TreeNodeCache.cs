/*
 * Indexes a tree by mount and item id and records every node's parent, so a node can later be
 * found by mount and item id and its path rebuilt relative to its mount. Build walks the tree
 * breadth-first once. Each xlink node opens a new mount dictionary, keyed by an id built from the
 * xlink GUID and the enclosing mount.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;
using Codice.CM.Common.Tree;

namespace Codice.CM.Common.Update.Partial
{
    internal class TreeNodeCache
    {
        internal static TreeNodeCache Build(MountPointId mountId, TreeNode tree)
        {
            TreeNodeCache result = new TreeNodeCache();

            WalkTreeToCacheNodes(
                mountId, tree, result.mNodesCache, result.mParentsCache);

            return result;
        }

         /// <summary>
         /// Climbs parents, prepending names, until it reaches an xlink node or a node without a
         /// parent; neither name is included. Example: root/src/a.cs gives "/a.cs", then
         /// "/src/a.cs", then stops at the root because the root has no parent. An xlink node
         /// itself, or a node with no recorded parent, yields "/".
         /// </summary>
         internal string GetMountRelativeCmPath(TreeNode node)
         {
             if (XlinkTreeNode.IsXlinkNode(node))
                 return "/";

             TreeNode parent;
             if (!mParentsCache.TryGetParent(node, out parent))
                 return "/";

             string result = "/" + node.Name;

             while (parent != null)
             {
                 node = parent;

                 if (XlinkTreeNode.IsXlinkNode(node))
                     break;

                 if (!mParentsCache.TryGetParent(node, out parent))
                     break;

                 result = "/" + node.Name + result;
             }

             return result;
         }

         internal bool TryGetParent(TreeNode node, out TreeNode parent)
         {
             return mParentsCache.TryGetParent(node, out parent);
         }

         internal bool TryGetNode(MountPointId mountId, long itemId, out TreeNode node)
        {
            Dictionary<long, TreeNode> mountNodes;
            if (!mNodesCache.TryGetValue(mountId, out mountNodes))
            {
                node = null;
                return false;
            }

            return mountNodes.TryGetValue(itemId, out node);
        }

        static void WalkTreeToCacheNodes(
            MountPointId mountId,
            TreeNode tree,
            Dictionary<MountPointId, Dictionary<long, TreeNode>> nodesCache,
            ParentNodeCache<TreeNode> parentsCache)
        {
            // A null tree leaves the cache with no mount entries at all.
            if (tree == null)
                return;

            Dictionary<long, TreeNode> nodes = new Dictionary<long, TreeNode>();
            // Dictionary.Add throws if the mount id is already present, which also applies to the
            // xlink mounts added below.
            nodesCache.Add(mountId, nodes);

            if (tree.RevInfo != null)
                nodes[tree.RevInfo.ItemId] = tree;

            if (!tree.HasChildren)
                return;

            Queue<NodeWithMountId<TreeNode>> pending =
                new Queue<NodeWithMountId<TreeNode>>();

            pending.Enqueue(
                new NodeWithMountId<TreeNode>(mountId, tree));

            while (pending.Count > 0)
            {
                NodeWithMountId<TreeNode> current = pending.Dequeue();

                // The queue mixes nodes from different mounts, so the target dictionary is chosen
                // per dequeued node.
                nodes = nodesCache[current.MountId];

                foreach (TreeNode child in current.Node.Children)
                {
                    // Parents are recorded across mount borders too, so an xlink node's parent
                    // lies in the enclosing mount.
                    parentsCache.SetNodeParent(child, current.Node);

                    if (!XlinkTreeNode.IsXlinkNode(child))
                    {
                        if (child.RevInfo != null)
                            nodes[child.RevInfo.ItemId] = child;

                        if (child.HasChildren)
                            pending.Enqueue(new NodeWithMountId<TreeNode>(
                                current.MountId, child));
                        continue;
                    }

                    // The xlink node is stored in its own mount's dictionary rather than the
                    // parent's, and its children inherit that mount.
                    MountPointId xlinkMountId = MountPointId.BuildForXlink(
                        ((XlinkTreeNode)child).Xlink.GUID,
                        current.MountId);

                    Dictionary<long, TreeNode> xlinkNodesCache = new Dictionary<long, TreeNode>();
                    nodesCache.Add(xlinkMountId, xlinkNodesCache);

                    if (child.RevInfo != null)
                        xlinkNodesCache[child.RevInfo.ItemId] = child;

                    if (child.HasChildren)
                        pending.Enqueue(new NodeWithMountId<TreeNode>(
                            xlinkMountId, child));
                }
            }
        }

        readonly Dictionary<MountPointId, Dictionary<long, TreeNode>> mNodesCache =
            new Dictionary<MountPointId, Dictionary<long, TreeNode>>();
        readonly ParentNodeCache<TreeNode> mParentsCache =
            new ParentNodeCache<TreeNode>();

    }
}
