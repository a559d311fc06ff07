/*
 * Indexes a tree of changed nodes by item id and by xlink GUID, separately for each mount point.
 * Build is the only way to create an instance: it walks the tree once, filling one MountCache per
 * mount and recording each child's parent in a ParentNodeCache. An xlinked child is indexed by
 * GUID in its parent's mount, while the child and its subtree are indexed by item id under a mount
 * id derived from that GUID and the parent mount. Queries afterwards only read these maps.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common.Mount;

namespace Codice.CM.Common.Tree.Partial
{
    public class ChangedCache<T>
        where T : ChangedNode
    {
        private ChangedCache(char wkPathSeparator)
        {
            mWkPathSeparator = wkPathSeparator;
        }

        public static ChangedCache<T> Build(
            MountPointId mountId,
            T changedTree,
            char wkPathSeparator)
        {
            ChangedCache<T> result = new ChangedCache<T>(wkPathSeparator);

            result.CacheChangedTree(mountId, changedTree);

            return result;
        }

        internal bool IsChanged(MountPointId mountId, long itemId)
        {
            return GetChangedNode(mountId, itemId) != null;
        }

        /// <summary>
        /// On success also returns the node's working path without its first character; the out
        /// path is null when the item is not found.
        /// </summary>
        internal bool IsChanged(MountPointId mountId, long itemId, out string relativeWkPath)
        {
            T changedNode = GetChangedNode(mountId, itemId);

            if (changedNode == null)
            {
                relativeWkPath = null;
                return false;
            }

            relativeWkPath = GetRelativeWkPath(changedNode);
            return true;
        }

        /// <summary>
        /// Looks only at direct children of the changed parent; false when the parent is not
        /// indexed or has no children. The first child whose name matches under the given
        /// comparison is returned.
        /// </summary>
        internal bool IsNameUsedByChanged(
            string newChildName,
            MountPointId mountId,
            long parentItemId,
            StringComparison nameComparison,
            out T changedChild)
        {
            changedChild = null;
            T changedParent = GetChangedNode(mountId, parentItemId);

            if (changedParent == null)
                return false;

            if (!changedParent.HasChildren)
                return false;

            foreach (T child in changedParent.Children)
            {
                if (newChildName.Equals(child.Name, nameComparison))
                {
                    changedChild = child;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: a full path "/src/a.cs" becomes "src/a.cs", while an empty or one-character
        /// path such as "/" becomes the empty string.
        /// </summary>
        internal string GetRelativeWkPath(T changed)
        {
            string fullPath = GetNodePath.GetFullPath(changed, mParentCache, mWkPathSeparator);

            if (string.IsNullOrEmpty(fullPath) || fullPath.Length == 1)
                return string.Empty;

            return fullPath.Substring(1);
        }

        /// <summary>
        /// Passes false so a lookup in an unknown mount returns null instead of creating an empty
        /// cache.
        /// </summary>
        internal T GetChangedNode(MountPointId mountId, long itemId)
        {
            MountCache cache = GetMountCache(mountId, false);

            if (cache == null)
                return null;

            T result;

            if (cache.NodeByItemId.TryGetValue(itemId, out result))
                return result;

            return null;
        }

        /// <summary>
        /// The root passed to Build is never registered as a child, so it has no parent entry.
        /// </summary>
        internal bool TryGetParentChangedNode(T changed, out T parent)
        {
            return mParentCache.TryGetParent(changed, out parent);
        }

        internal T GetChangedXlinkNode(MountPointId mountId, Guid xlinkGuid)
        {
            MountCache cache = GetMountCache(mountId, false);

            if (cache == null)
                return null;

            T result;

            if (cache.NodeByXlinkGuid.TryGetValue(xlinkGuid, out result))
                return result;

            return null;
        }

        void CacheChangedTree(MountPointId mountId, T changedNode)
        {
            if (changedNode == null)
                return;

            MountCache cache = GetMountCache(mountId, true);

            // Move-source nodes and nodes without revision info are not indexed by item id, though
            // their children still are; a repeated item id in one mount keeps the last node
            // visited.
            if (!changedNode.MovedSrc &&
                changedNode.RevInfo != null)
            {
                cache.NodeByItemId[changedNode.RevInfo.ItemId] = changedNode;
            }

            if (!changedNode.HasChildren)
                return;

            foreach (T child in changedNode.Children)
            {
                // The parent link is stored for every node below the root, which GetRelativeWkPath
                // relies on to build paths.
                mParentCache.SetNodeParent(child, changedNode);
                MountPointId changedNodeMount = GetMountIdForChangedNode(mountId, child);

                // The xlink node goes into the GUID index of the current mount, not of the mount
                // it opens.
                if (child.Xlinked)
                {
                    cache.NodeByXlinkGuid[child.Xlink.GUID] = child;
                }

                // For an xlinked child this passes the xlink's mount id, so the child's own item
                // id and its subtree land in that mount's cache.
                CacheChangedTree(changedNodeMount, child);
            }
        }

        MountCache GetMountCache(MountPointId mountId, bool bCreateIfNotExist)
        {
            MountCache result;

            if (mChangedCache.TryGetValue(mountId, out result))
                return result;

            if (!bCreateIfNotExist)
                return null;

            result = new MountCache();
            mChangedCache.Add(mountId, result);
            return result;
        }

        /// <summary>
        /// Nested xlinks chain: each new id is built from the GUID and the enclosing mount id.
        /// </summary>
        static MountPointId GetMountIdForChangedNode(MountPointId mountId, T node)
        {
            if (!node.Xlinked)
                return mountId;

            return MountPointId.BuildForXlink(node.Xlink.GUID, mountId);
        }

        readonly char mWkPathSeparator;
        readonly ParentNodeCache<T> mParentCache = new ParentNodeCache<T>();

        readonly Dictionary<MountPointId, MountCache> mChangedCache =
            new Dictionary<MountPointId, MountCache>();

        class MountCache
        {
            internal readonly Dictionary<long, T> NodeByItemId = new Dictionary<long, T>();
            internal readonly Dictionary<Guid, T> NodeByXlinkGuid = new Dictionary<Guid, T>();
        }
    }
}
