/*
 * Builds the mount point id of a changed node by collecting every xlinked node, from the node
 * itself up to the root, through the parent cache and then nesting xlink ids from the outermost
 * down. Example: root > A (xlink g1) > B (xlink g2) > node pushes B and then A, so popping gives
 * BuildForXlink(g1, WORKSPACE_ROOT) and then BuildForXlink(g2, that). With no xlinked node on the
 * way the result is WORKSPACE_ROOT.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree
{
    public static class GetNodeMountPointId
    {
        public static MountPointId GetMountPointId<T>(T node, ParentNodeCache<T> parentCache)
            where T : ChangedNode
        {
            if (node == null)
                return null;

            Stack<T> parentXlinkRootNodes = GetParentMountRootNodes(
                node, parentCache);

            return GetMountPointId(parentXlinkRootNodes);
        }

        static Stack<T> GetParentMountRootNodes<T>(T node, ParentNodeCache<T> parentCache)
            where T : ChangedNode
        {
            Stack<T> result = new Stack<T>();
            do
            {
                if (node.Xlinked)
                    result.Push(node);
            } while (parentCache.TryGetParent(node, out node));

            return result;
        }

        static MountPointId GetMountPointId<T>(Stack<T> parentMountRoots)
            where T : ChangedNode
        {
            MountPointId result = MountPointId.WORKSPACE_ROOT;
            while (parentMountRoots.Count > 0)
            {
                T rootNode = parentMountRoots.Pop();
                result = MountPointId.BuildForXlink(
                    rootNode.Xlink.GUID, result);
            }

            return result;
        }
    }
}
