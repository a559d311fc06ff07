/*
 * Caches revision trees under one lock so that trees of different changesets share the nodes of
 * the revisions they have in common, and maps changeset ids to the revision id of their root.
 * AddCompleteTree walks a tree breadth-first and indexes every node by revision id. Any node whose
 * revision is already indexed is swapped for the cached node, or for a copy that shares its
 * RevInfo and children. Update methods edit that shared RevInfo in place, and CleanChangeset drops
 * the nodes a changeset owns. With a control file, reads clear everything when IsResetNeeded says
 * so, and mutating calls also call NotifyReset.
 */
using System.Collections.Generic;

using Codice.Utils;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;

namespace DatalayerFs.Caches
{
    internal class RepositoryTreeCache
    {
        /// <summary>
        /// maxCachedTrees limits how many new root trees AddCompleteTree accepts before a full
        /// clear. controlFile may be null, and then every multi-instance check is skipped.
        /// </summary>
        internal RepositoryTreeCache(int maxCachedTrees, MultiInstanceResetControlFile controlFile)
        {
            mMaxCacheTrees = maxCachedTrees;
            mMultiIntanceControlFile = controlFile;
        }

        /// <summary>
        /// The pending-reset check runs before the lookup, so a stale mapping is never returned
        /// after a reset. An unknown csetId returns false with rootRevId set to 0.
        /// </summary>
        internal bool TryGetChangesetRootRevision(int csetId, out int rootRevId)
        {
            lock (mSyncLock)
            {
                if ((mMultiIntanceControlFile != null) &&
                    mMultiIntanceControlFile.IsResetNeeded())
                    DoClear();

                return mRootRevIdByCsetId.TryGetValue(csetId, out rootRevId);
            }
        }

        /// <summary>
        /// The indexer overwrites an earlier root revision stored for the same changeset instead of
        /// throwing.
        /// </summary>
        internal void SetChangesetRootRevision(int csetId, int rootRevId)
        {
            lock (mSyncLock)
            {
                ResizeDictionary.ResizeIfFull(mRootRevIdByCsetId);
                mRootRevIdByCsetId[csetId] = rootRevId;
            }
        }

        /// <summary>
        /// Reaching the limit empties the whole cache, not just older trees. With a limit of 2, a
        /// third new tree clears both and becomes the only one counted. The caller must use the
        /// returned node, which may be a cached or unified node rather than the argument.
        /// </summary>
        internal TreeNode AddCompleteTree(TreeNode tree)
        {
            lock (mSyncLock)
            {
                if (mNumCachedTrees >= mMaxCacheTrees)
                    DoClear();

                return CacheTree(tree);
            }
        }

        /// <summary>
        /// The type is set on the shared RevInfo, so every tree holding this node sees the change.
        /// An uncached revId changes nothing locally, but NotifyReset has already been called.
        /// </summary>
        internal void UpdateRevisionType(int revId, EnumRevisionType revType)
        {
            lock (mSyncLock)
            {
                if (mMultiIntanceControlFile != null)
                {
                    if (mMultiIntanceControlFile.IsResetNeeded())
                        DoClear();

                    mMultiIntanceControlFile.NotifyReset();
                }

                TreeNode cachedNode;
                if (!mNodeByRevId.TryGetValue(revId, out cachedNode))
                    return;

                cachedNode.RevInfo.Type = revType;
            }
        }

        /// <summary>
        /// Like UpdateRevisionType, but with no control file calls, so it only edits a node that is
        /// already cached.
        /// </summary>
        internal void UpdateRevisionOwner(int revId, SEID owner)
        {
            lock (mSyncLock)
            {
                TreeNode cachedNode;
                if (!mNodeByRevId.TryGetValue(revId, out cachedNode))
                    return;

                cachedNode.RevInfo.Owner = owner;
            }
        }

        /// <summary>
        /// The view wraps the live dictionary and lock, not a copy. A later DoClear empties what
        /// the view sees, because the dictionary instance is kept.
        /// </summary>
        internal ThreadSafeNodeByRevIdCache GetNodeByRevIdCache()
        {
            lock (mSyncLock)
            {
                if ((mMultiIntanceControlFile != null) &&
                    mMultiIntanceControlFile.IsResetNeeded())
                    DoClear();

                return new ThreadSafeNodeByRevIdCache(mNodeByRevId, mSyncLock);
            }
        }

        /// <summary>
        /// The changeset-to-root mapping is always removed. The tree is only walked when the cached
        /// root still belongs to csetId; a root shared from another changeset is left alone.
        /// </summary>
        internal void CleanChangeset(int csetId, int csetRootRevId)
        {
            lock (mSyncLock)
            {
                if (mMultiIntanceControlFile != null)
                {
                    if (mMultiIntanceControlFile.IsResetNeeded())
                        DoClear();

                    mMultiIntanceControlFile.NotifyReset();
                }

                mRootRevIdByCsetId.Remove(csetId);

                TreeNode node;
                if (!mNodeByRevId.TryGetValue(csetRootRevId, out node))
                    return;

                if (node.RevInfo.Changeset != csetId)
                    return;

                RemoveChangesetTree(csetId, node);
            }
        }

        /// <summary>
        /// NotifyReset runs before the local clear, and both happen under the lock.
        /// </summary>
        internal void Clear()
        {
            lock (mSyncLock)
            {
                if (mMultiIntanceControlFile != null)
                    mMultiIntanceControlFile.NotifyReset();

                DoClear();
            }
        }

        /// <summary>
        /// A read-only view over the node index whose every call takes the owning cache's lock, so
        /// readers and writers stay serialized.
        /// </summary>
        internal class ThreadSafeNodeByRevIdCache
        {
            internal ThreadSafeNodeByRevIdCache(Dictionary<int, TreeNode> cache, object syncLock)
            {
                mSyncLock = syncLock;
                mCache = cache;
            }

            /// <summary>
            /// A miss yields -1 for itemId along with false.
            /// </summary>
            internal bool TryGetRevisionItem(int revId, out long itemId)
            {
                lock (mSyncLock)
                {
                    TreeNode node;
                    if (!mCache.TryGetValue(revId, out node))
                    {
                        itemId = -1;
                        return false;
                    }

                    itemId = node.RevInfo.ItemId;
                    return true;
                }
            }

            internal bool TryGetRevisionNode(int revId, out TreeNode cachedNode)
            {
                lock (mSyncLock)
                {
                    return mCache.TryGetValue(revId, out cachedNode);
                }
            }

            internal bool IsEmpty()
            {
                lock(mSyncLock)
                {
                    return mCache.Count == 0;
                }
            }

            readonly object mSyncLock;
            readonly Dictionary<int, TreeNode> mCache;
        }

        /// <summary>
        /// This must run under mSyncLock. It resets the tree count so the next AddCompleteTree
        /// starts from zero. UpdateLocalResetTime records the clear on the control file.
        /// </summary>
        void DoClear()
        {
            mNodeByRevId.Clear();
            mRootRevIdByCsetId.Clear();
            mNumCachedTrees = 0;

            if (mMultiIntanceControlFile == null)
                return;

            mMultiIntanceControlFile.UpdateLocalResetTime();
        }

        /// <summary>
        /// If the root revision is already indexed, the unified node is returned without walking or
        /// counting. Otherwise only the root bumps mNumCachedTrees. Children are visited last to
        /// first. Children with null RevInfo are skipped, and their subtrees are never indexed. A
        /// child found in the cache is replaced in its parent by the unified node, and its subtree
        /// is not walked again because it was indexed when first cached.
        /// </summary>
        TreeNode CacheTree(TreeNode tree)
        {
            int revId = (int)tree.RevInfo.Id;

            TreeNode cachedNode;
            if (mNodeByRevId.TryGetValue(revId, out cachedNode))
                return UnifyNodes(tree, cachedNode);

            ResizeDictionary.ResizeIfFull(mNodeByRevId);
            mNodeByRevId.Add(revId, tree);
            mNumCachedTrees++;

            if (!tree.HasChildren)
                return tree;

            Queue<TreeNode> queue = new Queue<TreeNode>();
            queue.Enqueue(tree);
            while (queue.Count > 0)
            {
                TreeNode node = queue.Dequeue();

                // This sizes the dictionary once per parent for all its children, which is why the
                // Add below has no resize of its own.
                ResizeDictionary.ResizeIfNeededForAdding(node.ChildrenCount, mNodeByRevId);
                for (int i = node.ChildrenCount - 1; i >= 0; i--)
                {
                    TreeNode child = node.GetChild(i);
                    if (child.RevInfo == null)
                        continue;

                    revId = (int)child.RevInfo.Id;

                    TreeNode cachedChild;
                    if (mNodeByRevId.TryGetValue(revId, out cachedChild))
                    {
                        TreeNodeServer.UpdateChild(node, UnifyNodes(child, cachedChild), i);
                        continue;
                    }

                    mNodeByRevId.Add(revId, child);

                    if (!child.HasChildren)
                        continue;

                    queue.Enqueue(child);
                }
            }

            return tree;
        }

        /// <summary>
        /// The cached node is reused when it is the same instance, or has the same name and
        /// protection. Otherwise a new node takes the incoming name and protection but shares the
        /// cached RevInfo and children. For example, a revision cached as "a" but reached as "b"
        /// gets a new node "b" pointing at the same RevInfo.
        /// </summary>
        static TreeNode UnifyNodes(TreeNode node, TreeNode cachedNode)
        {
            if (ReferenceEquals(node, cachedNode))
                return cachedNode;

            if (node.ItemFSProtection == cachedNode.ItemFSProtection &&
                node.Name == cachedNode.Name)
                return cachedNode;

            TreeNode newNode = new TreeNode(node.Name, cachedNode.RevInfo, node.ItemFSProtection);
            if (!cachedNode.HasChildren)
                return newNode;

            TreeNodeServer.SetChildren(newNode, cachedNode, false);
            return newNode;
        }

        /// <summary>
        /// The walk stops descending at nodes of another changeset and at nodes already gone from
        /// the index. Subtrees shared with older changesets therefore stay cached.
        /// </summary>
        void RemoveChangesetTree(int csetId, TreeNode node)
        {
            Queue<TreeNode> queue = new Queue<TreeNode>();
            queue.Enqueue(node);
            while (queue.Count > 0)
            {
                node = queue.Dequeue();

                if (node.RevInfo == null)
                    continue;

                if (node.RevInfo.Changeset != csetId)
                    continue;

                if (!mNodeByRevId.Remove((int)node.RevInfo.Id))
                    continue;

                if (!node.HasChildren)
                    continue;

                foreach (TreeNode child in node.Children)
                    queue.Enqueue(child);
            }
        }

        /// <summary>
        /// This counts root trees added by CacheTree, not individual nodes.
        /// </summary>
        int mNumCachedTrees = 0;
        readonly int mMaxCacheTrees;
        readonly MultiInstanceResetControlFile mMultiIntanceControlFile;
        readonly object mSyncLock = new object();
        readonly Dictionary<int, TreeNode> mNodeByRevId = new Dictionary<int, TreeNode>();
        readonly Dictionary<int, int> mRootRevIdByCsetId = new Dictionary<int, int>();
    }
}
