/*
 * Walks a changed tree breadth-first once to fill two lookups: the parent of every node below the
 * root, and each moved node registered under the mount point it sits in. The root gets no parent
 * entry.
 */
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree
{
    public static class FillReferencesCaches
    {
        public static void Fill<T>(
            MountPointId mountId,
            T changedTree,
            MovedReferenceCache<T> chgMovedReferenceCache,
            ParentNodeCache<T> chgParentNodeCache)
            where T : ChangedNode
        {
            if (!changedTree.HasChildren)
                return;

            Queue<NodeWithMountId<T>> queue = new Queue<NodeWithMountId<T>>();

            queue.Enqueue(new NodeWithMountId<T>(mountId, changedTree));

            while (queue.Count > 0)
            {
                NodeWithMountId<T> dequeued = queue.Dequeue();

                foreach (T child in dequeued.Node.Children)
                {
                    chgParentNodeCache.SetNodeParent(child, dequeued.Node);

                    // A moved node is keyed by its containing directory's mount point.
                    if (child.Moved)
                        chgMovedReferenceCache.AddMovedNode(dequeued.MountId, child);

                    if (!child.HasChildren)
                        continue;

                    MountPointId childMountId = dequeued.MountId;
                    // Descendants of an Xlinked directory belong to a mount point built from the
                    // xlink's GUID and the enclosing mount point.
                    if (child.Xlinked)
                        childMountId = MountPointId.BuildForXlink(child.Xlink.GUID, dequeued.MountId);

                    queue.Enqueue(new NodeWithMountId<T>(childMountId, child));
                }
            }
        }
    }
}
