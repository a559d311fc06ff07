/*
 * Fetches the trees of a list of changesets for replication, walking each tree breadth-first and
 * passing every revision it has not yet seen to the replicator and the package writer. A revision
 * cache is seeded from the base changeset's tree and shared across all the changesets in one call.
 * A revision already in that cache is reported only as a reference, and the walk does not go below
 * it. Trees are read through a TreeResolver built for the call, which releases its files every 300
 * trees read and is disposed in a finally block.
 */
using System.Collections.Generic;
using System;

using Codice.CM.Common;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;

using Codice.CM.Common.Tree;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Tree;

namespace DatalayerFs.DataQueries.Replication
{
    internal class ChangesetTreeReplicator : IBackendTreesFetcher
    {
        internal ChangesetTreeReplicator(
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mTreeCache = treeCache;
        }

        void IBackendTreesFetcher.FetchChangesetTrees(
            uint orgId,
            RepId repId,
            List<ChangesetInfo> csets,
            ITreeRevisionsReplicator replicator,
            PackageWriter packageWriter,
            long baseChangeset,
            Guid trId)
        {
            // A new cache for each call; sharing it across the whole loop means a revision that
            // appears in several changesets is processed and serialized only once.
            TreeFetchRevisionCache revCache = new TreeFetchRevisionCache();
            TreeResolver treeResolver = BuildTreeResolver(orgId, repId);

            try
            {
                // Null when baseChangeset is -1 or has no row; the cache is then initialized with
                // that result as it is.
                TreeNode baseTree = GetBaseChangesetTree(
                    orgId, repId, baseChangeset, trId, treeResolver);

                revCache.Initialize(baseTree);

                int releaseFilesCounter = 0;

                foreach (ChangesetInfo csetInfo in csets)
                {
                    // The whole changeset is skipped when its root revision is already cached,
                    // from the base tree or from an earlier changeset in this list.
                    if (revCache.IsCached(csetInfo.RootRevId))
                        continue;

                    // The root revision id is passed as ReadTree's csetId argument.
                    TreeNode tree = ReadTree(repId, (int)csetInfo.RootRevId, trId, treeResolver);
                    replicator.NotifyNewReadTree();

                    FetchTreeRevisions(orgId, repId, tree, packageWriter, replicator, revCache);

                    // Only trees actually read are counted; with 600 trees read, ReleaseFiles runs
                    // after the 300th and the 600th.
                    if (++releaseFilesCounter % 300 == 0)
                        treeResolver.ReleaseFiles();
                }
            }
            finally
            {
                // Runs on success and on exceptions from reading, replicating or serializing, so
                // the resolver is always disposed.
                treeResolver.DisposeTreeResolver();
            }
        }

        /// <summary>
        /// Breadth-first walk with a queue. Nodes without RevInfo are skipped. A cached node
        /// produces only ProcessRevisionReference, and its children are not enqueued. Every other
        /// node is cached, processed, serialized and then has its children queued.
        /// </summary>
        void FetchTreeRevisions(
            uint orgId,
            RepId repId,
            TreeNode root,
            PackageWriter packageWriter,
            ITreeRevisionsReplicator replicator,
            TreeFetchRevisionCache revCache)
        {
            if (root == null || root.RevInfo == null)
                return;

            ThreadSafeBidirectionalCache<int, SEID> seidCache = mSeidCache
                .GetRepositoryCache(orgId, repId);

            Queue<TreeNode> nodesToProcess = new Queue<TreeNode>();
            nodesToProcess.Enqueue(root);

            while (nodesToProcess.Count > 0)
            {
                TreeNode currentNode = nodesToProcess.Dequeue();

                if (currentNode.RevInfo == null)
                    continue;

                if (revCache.IsCached(currentNode.RevInfo))
                {
                    replicator.ProcessRevisionReference(currentNode.RevInfo.Id);
                    continue;
                }

                // The node is cached before it is processed, so a later node with the same
                // revision in this walk, or in a later changeset, becomes a reference.
                revCache.Cache(currentNode.RevInfo);

                // The owner SEID is mapped back to its int id by a reverse lookup in the
                // repository's SEID cache; an owner that is not found yields -1.
                int branchId;
                if (!seidCache.TryGetReverse(
                    currentNode.RevInfo.Owner, out branchId))
                    branchId = -1;

                replicator.ProcessRevision(currentNode.RevInfo, branchId);
                packageWriter.SerializeTreeNode(currentNode);

                if (!currentNode.HasChildren)
                    continue;

                foreach (TreeNode child in currentNode.Children)
                    nodesToProcess.Enqueue(child);
            }
        }

        /// <summary>
        /// Returns null when baseChangeset is -1 or no changeset row has that id; otherwise returns
        /// the tree of that changeset's root revision.
        /// </summary>
        TreeNode GetBaseChangesetTree(
            uint orgId,
            RepId repId,
            long baseChangeset,
            Guid trId,
            TreeResolver treeResolver)
        {
            if (baseChangeset == -1)
                return null;

            ChangesetRow baseChangesetRow = ChangesetReader.ReadFirst(
                new FindByChangesetId((int)baseChangeset),
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (ChangesetRow.IsEmpty(ref baseChangesetRow))
                return null;

            return ReadTree(repId, baseChangesetRow.RootRevId, trId, treeResolver);
        }

        TreeResolver BuildTreeResolver(uint orgId, RepId repId)
        {
            // The last constructor argument is passed as null.
            return new TreeResolver(
                orgId, repId, mStorageFiles, mSeidCache,
                mChildItemIndexCache, mRevisionIndexCache,
                mItemNameCache, mTreeCache, null);
        }

        /// <summary>
        /// Every tree read here is registered as complete in the resolver's cache before it is
        /// returned.
        /// </summary>
        static TreeNode ReadTree(
            RepId repId,
            int csetId,
            Guid trId,
            TreeResolver treeResolver)
        {
            TreeNode result = TreeReader.Read(repId, csetId, trId, treeResolver);

            treeResolver.AddCompleteTreeToCache(result);
            return result;
        }

        StorageFiles mStorageFiles;
        SeidCache mSeidCache;
        ItemNameCache mItemNameCache;
        ChildItemIndexCache mChildItemIndexCache;
        RevisionIndexCache mRevisionIndexCache;
        TreeCache mTreeCache;
    }
}
