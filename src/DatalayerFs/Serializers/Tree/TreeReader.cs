/*
 * Builds in-memory TreeNode trees for a repository revision from storage and answers path lookups
 * against them. Read walks directories breadth-first from a root revision, listing each one
 * through the children index and ChildItemReader and reusing subtrees already held in the tree
 * cache. FillRevisions then loads revision rows, xlink data and changeset fields for every node
 * the walk created, and the finished tree is handed to the tree cache. All of this goes through
 * one TreeResolver, which holds the opened files and must be disposed afterwards, as Read and
 * ReadMany do in finally blocks. The path lookups use a cached tree when there is one and
 * otherwise walk the child item file segment by segment without caching anything.
 */
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Transactions;
using DatalayerFs.DataQueries;
using Codice.Utils;
using Codice.LogWrapper;
using System.Collections.Generic;
using System;

namespace DatalayerFs.Serializers.Tree
{
    internal static class TreeReader
    {
        /// <summary>
        /// Reads one tree with a resolver built and disposed inside this call; returns null when
        /// the root revision is unknown, as decided by ContainsRoot.
        /// </summary>
        internal static TreeNode Read(
            uint orgId,
            RepId repId,
            int rootRevId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            TreeResolver resolver = new TreeResolver(
                orgId, repId, storageFiles, seidCache, childItemIndexCache, revisionIndexCache, itemNameCache, treeCache, transactions);

            try
            {
                return Read(repId, rootRevId, trId, resolver);
            }
            finally
            {
                // Runs even when Read throws, so the child item reader and the mapped read
                // pointers that the resolver acquired on demand are released.
                resolver.DisposeTreeResolver();
            }
        }

        /// <summary>
        /// Reads one tree per revision id and returns them in the same order, with an unknown root
        /// leaving null at its index. All reads share one resolver, so opened files and the
        /// changeset fields gathered for one tree are reused for the next.
        /// </summary>
        internal static TreeNode[] ReadMany(
            uint orgId,
            RepId repId,
            int[] revIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            TreeResolver resolver = new TreeResolver(
                orgId, repId, storageFiles, seidCache, childItemIndexCache, revisionIndexCache, itemNameCache, treeCache, transactions);

            try
            {
                TreeNode[] trees = new TreeNode[revIds.Length];
                for (int i = 0; i < revIds.Length; i++)
                    trees[i] = Read(repId, revIds[i], trId, resolver);

                return trees;
            }
            finally
            {
                resolver.DisposeTreeResolver();
            }
        }

        /// <summary>
        /// Core reader that works with a resolver owned by the caller; the caller must dispose that
        /// resolver.
        /// </summary>
        internal static TreeNode Read(RepId repId, int rootRevId, Guid trId, TreeResolver resolver)
        {
            // Start tick for the elapsed-milliseconds debug logs.
            int sw = Environment.TickCount;

            // A root id of -1, or one found in neither the committed nor the transaction revision
            // index, yields null.
            if (!ContainsRoot(rootRevId, trId, resolver))
                return null;

            // Placeholder root with an empty name and only its id set; the other revision fields
            // come either from FillRevisions or from the cache hit below.
            TreeNode rootNode = new TreeNode(string.Empty, new RevisionInfo());
            rootNode.RevInfo.Id = rootRevId;

            TreeNode resolvedNode;
            // If the whole tree for this root revision is cached it is returned at once, and no
            // storage is read.
            if (resolver.TryGetResolvedNodeFromCache(rootNode, out resolvedNode))
            {
                mLog.DebugFormat("Tree read from cache in {0} ms  (revid: {1})",
                    Environment.TickCount - sw, rootRevId);
                return resolvedNode;
            }

            // Holds every non-xlink revision id placed in the tree, so a revision that shows up a
            // second time raises the loaded-twice exception.
            HashSet<long> revisions = new HashSet<long>();
            revisions.Add(rootRevId);

            // Nodes whose revision data must still be filled: the root plus every child not found
            // in the cache, including files and xlinks.
            List<TreeNode> nodesToComplete = new List<TreeNode>();
            nodesToComplete.Add(rootNode);

            // Breadth-first queue. Only uncached directories are enqueued, so cached subtrees,
            // files and xlinks are never expanded.
            Queue<TreeNode> nodeQueue = new Queue<TreeNode>();
            nodeQueue.Enqueue(rootNode);

            ThreadSafeCache<int, long> childrenIndex = resolver.GetChildrenIndex();
            ChildItemReader childItemReader = resolver.GetChildItemReader();

            // This algorithm doesn't rely on recursion.
            while (nodeQueue.Count > 0)
            {
                TreeNode node = nodeQueue.Dequeue();

                long offset;
                // A revision without a children index entry has no stored children list and stays
                // a leaf.
                if (!childrenIndex.TryGet((int) node.RevInfo.Id, out offset))
                    continue;

                Dictionary<int, uint> revisionOffsets;
                Dictionary<int, uint> xlinkOffsets;

                // Returns child nodes that carry only their revision id, plus name offsets keyed
                // by revision id, kept in separate maps for ordinary children and for xlinks.
                List<TreeNode> children = childItemReader.ReadDirectoryNodes(offset, out revisionOffsets, out xlinkOffsets);

                if (children == null || children.Count == 0)
                    continue;

                TreeNodeServer.SetChildren(node, children);

                for (int i = 0; i < children.Count; i++)
                {
                    TreeNode childNode = children[i];

                    bool bIsXlink = XlinkTreeNode.IsXlinkNode(childNode);

                    // Names are stored as offsets into the item name cache, and the child's
                    // revision id picks its offset from the matching map. A missing key throws,
                    // and so does an offset that is not in the name cache.
                    childNode.Name = resolver.GetChildName(bIsXlink ?
                        xlinkOffsets[(int)childNode.RevInfo.Id] : revisionOffsets[(int)childNode.RevInfo.Id]);

                    // Only to detect bugs!
                    if (!bIsXlink)
                    {
                        // The changeset id shown in the message is read from storage, and that
                        // read happens only on this failure path.
                        if (revisions.Contains(childNode.RevInfo.Id))
                            throw BuildRevisionLoadedTwiceException(childNode.RevInfo.Id,
                                resolver.GetRevisionChangeset(rootRevId), rootNode);

                        revisions.Add(childNode.RevInfo.Id);
                    }

                    // A cached subtree for this revision replaces the new child in the list and is
                    // neither queued nor filled again. TryGetResolvedNodeFromCache handles the
                    // case where the name or the protection differs.
                    if (resolver.TryGetResolvedNodeFromCache(childNode, out resolvedNode))
                    {
                        children[i] = resolvedNode;
                        continue;
                    }

                    // Files and xlinks are still collected here so that FillRevisions completes
                    // them, even though only directories are expanded below.
                    nodesToComplete.Add(childNode);

                    if (XlinkTreeNode.IsXlinkNode(childNode))
                        continue;

                    if (!childNode.IsDirectory())
                        continue;

                    nodeQueue.Enqueue(childNode);
                }
            }

            // Logs the timing gathered by the shared reader.
            resolver.GetChildItemReader().LogTime();

            // The list of all tree nodes loaded.
            FillRevisions(repId, nodesToComplete, trId, resolver);

            mLog.DebugFormat("Tree read in {0} ms  (revid: {1})", Environment.TickCount - sw, rootRevId);

            // The tree goes into the tree cache only after all revision fields are filled, and the
            // method returns whatever node the cache hands back.
            return resolver.AddCompleteTreeToCache(rootNode);
        }

        /// <summary>
        /// Returns the revision id of the item at cmpath in the tree rooted at rootRevId, or -1
        /// when any segment is not found. The first piece of the split is skipped, so cmpath is
        /// treated as starting with '/'.
        /// </summary>
        internal static int FindRevisionIdForPath(
            uint orgId,
            RepId repId,
            int rootRevId,
            bool bIgnoreCase,
            string cmpath,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            TreeCache treeCache)
        {
            // The root path resolves without touching any cache or file.
            if (cmpath == "/")
                return rootRevId;

            RepositoryTreeCache.ThreadSafeNodeByRevIdCache cacheByRevId =
                treeCache.GetRepositoryTreeCache(orgId, repId).GetNodeByRevIdCache();

            StringComparison comparison = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            TreeNode tree;
            // When the full tree is cached the lookup runs in memory; a node without RevInfo also
            // counts as not found.
            if (cacheByRevId.TryGetRevisionNode(rootRevId, out tree))
            {
                TreeNode node = FindNode.FindNodeForPath(cmpath.AsSpan(), tree, comparison);
                if (node == null || node.RevInfo == null)
                    return -1;

                return (int)node.RevInfo.Id;
            }

            // If root node is not cached,
            // don't cache it and navigate the tree reading from filesystem.
            ThreadSafeCache<int, long> childrenIndex =
                childItemIndexCache.GetRepositoryCache(orgId, repId);

            ThreadSafeBidirectionalCache<string, uint> repoItemNames = itemNameCache.GetRepositoryCache(orgId, repId);

            ChildItemReader childItemReader = ChildItemReader.Build(
                storageFiles.GetRepositoryChildItemDataFile(orgId, repId));

            try
            {
                // For example, "/src/main.cs" splits into "", "src" and "main.cs". The loop starts
                // at index 1, so it finds "src" under rootRevId and then "main.cs" under the
                // revision found for "src".
                string[] segments = cmpath.Split('/');

                int revId = rootRevId;

                for (int i = 1; i < segments.Length; i++)
                {
                    long offset;
                    // A revision without a children index entry, such as a file met partway along
                    // the path, ends the search with -1.
                    if (!childrenIndex.TryGet(revId, out offset))
                        return -1;

                    revId = childItemReader.LocateChildRevIdByName(
                        offset, segments[i], comparison, repoItemNames);

                    if (revId == -1)
                        return -1;
                }

                return revId;
            }
            finally
            {
                // This reader is built for this call rather than taken from a resolver, so it is
                // disposed here.
                childItemReader.Dispose();
            }
        }

        /// <summary>
        /// Returns the item ids, not revision ids, of the ancestors of cmpath, from the root down
        /// to the direct parent. The item itself must exist but is not included. Returns an empty
        /// list for "/" and null when any segment is missing.
        /// </summary>
        internal static List<long> FindParentsForPath(
            uint orgId,
            RepId repId,
            int rootRevId,
            bool bIgnoreCase,
            ReadOnlySpan<char> cmpath,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            TreeCache treeCache)
        {
            if (cmpath.Length == 1 && cmpath[0] == '/')
                return new List<long>(0);

            RepositoryTreeCache.ThreadSafeNodeByRevIdCache cacheByRevId =
                treeCache.GetRepositoryTreeCache(orgId, repId).GetNodeByRevIdCache();

            StringComparison comparison = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            TreeNode topmostActiveCachedTree;
            // A cached tree is walked in memory; otherwise storage is read, and the cache is not
            // filled.
            if (cacheByRevId.TryGetRevisionNode(rootRevId, out topmostActiveCachedTree))
                return FindParentsOnCachedTree(cmpath, comparison, topmostActiveCachedTree);

            return FindParentsFromStorage(orgId, repId, rootRevId, comparison, cmpath, storageFiles,
                itemNameCache, childItemIndexCache, revisionIndexCache);
        }

        /// <summary>
        /// Resolves the chain of revision ids from storage, then turns them into item ids with one
        /// revision query.
        /// </summary>
        static List<long> FindParentsFromStorage(
            uint orgId,
            RepId repId,
            int rootRevId,
            StringComparison comparison,
            ReadOnlySpan<char> cmpath,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache)
        {
            // Starts with the root revision. For "/a/b/c" it ends up holding the revisions of the
            // root, a and b, while c is only checked to exist.
            List<int> revIds = new List<int>();

            ThreadSafeCache<int, long> childrenIndex =
                childItemIndexCache.GetRepositoryCache(orgId, repId);

            ThreadSafeBidirectionalCache<string, uint> itemNamesCache =
                itemNameCache.GetRepositoryCache(orgId, repId);

            ChildItemReader childItemReader = ChildItemReader.Build(
                storageFiles.GetRepositoryChildItemDataFile(orgId, repId));
            try
            {
                int revId = rootRevId;

                revIds.Add(revId);

                foreach (Range range in Codice.Utils.MemoryExtensions.Split(cmpath, '/'))
                {
                    // Skips a piece that ends at index 0, which is the empty piece before a
                    // leading '/'.
                    if (range.End.Value == 0)
                        continue;

                    // A parent with no children index entry makes the whole path unresolvable.
                    if (!childrenIndex.TryGet(revId, out long offset))
                        return null;

                    revId = childItemReader.LocateChildRevIdByName(
                        offset, cmpath[range].ToString(), comparison, itemNamesCache);

                    if (revId == -1)
                        return null;

                    // The last segment is still looked up, so a missing target yields null, but
                    // its revision is not added as a parent.
                    if (range.End.Value == cmpath.Length)
                        break;

                    revIds.Add(revId);
                }
            }
            finally
            {
                childItemReader.Dispose();
            }

            RevisionRow[] parentsRev = RevisionQuery.GetRevisions(orgId, repId,
                revIds, storageFiles, revisionIndexCache);

            List<long> result = new List<long>(parentsRev.Length);
            for (int i = 0; i < parentsRev.Length; i++)
            {
                RevisionRow parentRev = parentsRev[i];
                // An empty row for any collected revision makes the whole answer null rather than
                // a partial list.
                if (RevisionRow.IsEmpty(ref parentRev))
                    return null;

                result.Add((long)parentRev.ItemId);
            }

            return result;
        }

        /// <summary>
        /// Same walk over a cached tree. The root's item id goes in first, then the item id of each
        /// intermediate node; the final segment only has to exist. A missing child or an
        /// intermediate node without RevInfo yields null.
        /// </summary>
        static List<long> FindParentsOnCachedTree(
            ReadOnlySpan<char> cmpath, StringComparison comparison, TreeNode tree)
        {
            List<long> result = new List<long>();

            TreeNode node = tree;
            result.Add(node.RevInfo.ItemId);

            foreach (Range range in Codice.Utils.MemoryExtensions.Split(cmpath, '/'))
            {
                if (range.End.Value == 0)
                    continue;

                node = node.GetChildByName(cmpath[range], comparison);
                if (node == null)
                    return null;

                if (range.End.Value == cmpath.Length)
                    break;

                if (node.RevInfo == null)
                    return null;

                result.Add(node.RevInfo.ItemId);
            }

            return result;
        }

        /// <summary>
        /// A root counts as present if it is in the committed revisions index or in the index built
        /// from the explicit transaction trId. -1 is the not-found value returned by
        /// GetValidRootRevId.
        /// </summary>
        static bool ContainsRoot(
            int rootRevId,
            Guid trId,
            TreeResolver resolver)
        {
            if (rootRevId == -1)
                return false;

            if (resolver.GetRevisionsIndex().Contains(rootRevId))
                return true;

            return resolver.GetTransactionRevisionsIndex(trId).ContainsKey(rootRevId);
        }

        /// <summary>
        /// Builds the exception with both conflicting paths and logs it; Read then throws it.
        /// </summary>
        static Exception BuildRevisionLoadedTwiceException(
            long revId,
            int csetId,
            TreeNode rootNode)
        {
            CmRevisionLoadedTwiceOnTreeException ex =
                RevisionLoadedTwiceExceptionBuilder.Build(revId, csetId, rootNode);

            mLog.ErrorFormat("The revision {0} is loaded twice on cs:{1} tree on paths '{2}' and '{3}'",
                ex.RevId, ex.ChangesetId, ex.PathInConflict1, ex.PathInConflict2);

            return ex;
        }

        /// <summary>
        /// Fills RevisionInfo for the collected nodes in batches. Committed and transacted
        /// revisions are read from their own mapped revision files, and all xlinks are deserialized
        /// in one pass. Changeset fields come from a map kept by the resolver, which is extended
        /// only with changesets it has not seen yet.
        /// </summary>
        static unsafe void FillRevisions(
            RepId repId,
            List<TreeNode> nodesToComplete,
            Guid trId,
            TreeResolver resolver)
        {
            int sw = Environment.TickCount;

            // revision offsets to resolve.
            List<long> offsets = new List<long>(nodesToComplete.Count);

            // xlinkIds stays index-aligned with xlinksToComplete, offsets with revsToCompleteInfo,
            // and transactedOffsets with transactedRevsToRevInfo. The fill steps below pair their
            // entries by position.
            List<int> xlinkIds = new List<int>();
            List<RevisionInfo> revsToCompleteInfo = new List<RevisionInfo>(nodesToComplete.Count);
            List<XlinkTreeNode> xlinksToComplete = new List<XlinkTreeNode>();

            List<long> transactedOffsets = new List<long>();
            List<RevisionInfo> transactedRevsToRevInfo = new List<RevisionInfo>();

            foreach (TreeNode node in nodesToComplete)
            {
                int id = (int)node.RevInfo.Id;

                if (XlinkTreeNode.IsXlinkNode(node))
                {
                    xlinkIds.Add(id);
                    xlinksToComplete.Add((XlinkTreeNode)node);

                    // The id has already been taken. The xlink's RevInfo is cleared here, and its
                    // xlink data is attached later through UpdateXlink.
                    node.RevInfo = null;
                    continue;
                }

                if (node.RevInfo == null)
                    continue;

                long offset;
                // The committed index is tried first, and the transaction index only for ids it
                // lacks. A node found in neither keeps just its id.
                if (resolver.GetRevisionsIndex().TryGet(id, out offset))
                {
                    revsToCompleteInfo.Add(node.RevInfo);
                    offsets.Add(offset);
                    continue;
                }

                if (resolver.GetTransactionRevisionsIndex(trId).TryGetValue(id, out offset))
                {
                    transactedRevsToRevInfo.Add(node.RevInfo);
                    transactedOffsets.Add(offset);
                }
            }

            int swResolvingRevInfo = Environment.TickCount;

            ReadAndFillTreeRevisionInfos(repId, offsets, revsToCompleteInfo, resolver.GetRevisionsReadPointer());

            // With no applicable transaction the transaction index is empty, so transactedOffsets
            // is empty and a null pointer here is never dereferenced.
            ReadAndFillTreeRevisionInfos(repId, transactedOffsets, transactedRevsToRevInfo,
                resolver.GetTransactionRevisionsReadPointer());

            mLog.InfoFormat("  Time resolving revisions: {0} ms ({1})",
                Environment.TickCount - swResolvingRevInfo, revsToCompleteInfo.Count);
            swResolvingRevInfo = Environment.TickCount;

            if (xlinkIds.Count > 0)
            {
                // ReadXlinks returns one Xlink per id, in input order, which the pairing loop
                // below relies on.
                List<Xlink> xlinks = XlinkReader.ReadXlinks(repId, xlinkIds, resolver.GetRepositoryXlinkDataFile());

                for (int i = 0; i < xlinksToComplete.Count; i++)
                    xlinksToComplete[i].UpdateXlink(xlinks[i]);
            }

            mLog.InfoFormat("  Time resolving xlinks: {0} ms ({1})",
                Environment.TickCount - swResolvingRevInfo, xlinksToComplete.Count);
            swResolvingRevInfo = Environment.TickCount;

            // Reads only changeset rows the resolver has not cached yet, then copies their fields
            // into each revision.
            if (revsToCompleteInfo.Count > 0)
            {
                resolver.CalculateChangesetFields(revsToCompleteInfo);

                RevisionChangesetReader.FillChangesetRevisionsFields(
                    revsToCompleteInfo, resolver.GetChangesetFieldsCache(), false);
            }

            if (transactedRevsToRevInfo.Count > 0)
            {
                // Adds fields for every changeset of the transaction, not only those referenced by
                // the transacted revisions.
                resolver.CalculateTransactedChangesetFields(trId);

                RevisionChangesetReader.FillChangesetRevisionsFields(
                    transactedRevsToRevInfo, resolver.GetChangesetFieldsCache(), false);
            }

            mLog.InfoFormat("  Time reading changeset info from revisions: {0} ms ({1})",
                Environment.TickCount - swResolvingRevInfo, revsToCompleteInfo.Count);

            mLog.InfoFormat("Total revision calculation time: {0} ms.", Environment.TickCount - sw);
        }

        /// <summary>
        /// offsets[i] pairs with revisionsToResolve[i]. Each offset must come from the index of the
        /// same mapped file that pData points into, because the row is read straight from memory at
        /// pData + offset.
        /// </summary>
        static unsafe void ReadAndFillTreeRevisionInfos(
            RepId repId,
            List<long> offsets,
            List<RevisionInfo> revisionsToResolve,
            byte* pData)
        {
            for (int i = 0; i < offsets.Count; i++)
            {
                long offset = offsets[i];

                // Dereferencing copies the RevisionRow struct out of the mapped memory before it
                // is passed on by reference.
                RevisionRow row = *(RevisionRow*)(pData + offset);

                FillTreeRevisionInfo(repId, ref row, revisionsToResolve[i]);
            }
        }

        /// <summary>
        /// Copies a stored revision row into a RevisionInfo; how many hash bytes are taken from the
        /// row depends on the row's hash algorithm.
        /// </summary>
        static void FillTreeRevisionInfo(RepId repId,
            ref RevisionRow data,
            RevisionInfo dstRev)
        {
            HashAlgorithmType hashAlgorithm = (HashAlgorithmType)data.HashAlgorithm;

            byte[] hashBytes = RevisionRow.GetHash(ref data, CryptoServices.GetHashLengthInBytes(hashAlgorithm));

            dstRev.Id = data.Id;
            dstRev.RepId = repId;
            dstRev.GUID = RevisionRow.GetGuid(ref data);
            dstRev.ItemId = data.ItemId;
            // Parent ids below -1 are turned into their absolute value, so -7 becomes 7, while -1
            // and non-negative ids pass through unchanged.
            dstRev.ParentId = (data.ParentId < -1) ? Math.Abs(data.ParentId) : data.ParentId;
            dstRev.Changeset = data.ChangesetId;
            dstRev.Hash = new HashInfo(hashAlgorithm, hashBytes);
            dstRev.Type = (EnumRevisionType)data.Type;
            dstRev.Size = data.Size;
        }

        /// <summary>
        /// Returns the root revision id of changeset csetId, or -1 when the changeset is found
        /// neither in storage nor in the explicit transaction trId.
        /// </summary>
        internal static int GetValidRootRevId(
            uint orgId,
            RepId repId,
            int csetId,
            StorageFiles storageFiles,
            TreeCache treeCache,
            ExplicitTransactions transactions,
            Guid trId)
        {
            RepositoryTreeCache cacheContainer = treeCache.GetRepositoryTreeCache(orgId, repId);

            int rootRevision;
            if (cacheContainer.TryGetChangesetRootRevision(csetId, out rootRevision))
                return rootRevision;

            FindByCompleteChangesetId condition = new FindByCompleteChangesetId(csetId);
            ChangesetRow csetRow = ChangesetReader.ReadFirst(condition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (!ChangesetRow.IsEmpty(ref csetRow))
            {
                // Only changesets found in the committed changesets file are cached; one found in
                // the transaction is returned without caching.
                cacheContainer.SetChangesetRootRevision(csetId, csetRow.RootRevId);

                return csetRow.RootRevId;
            }

            if (!transactions.IsExplicitTransactionOnRep(repId, trId))
                return -1;

            csetRow = TransactionReader.ReadChangeset(condition, trId, transactions.Files);
            if (ChangesetRow.IsEmpty(ref csetRow))
                return -1;

            return csetRow.RootRevId;
        }

        /// <summary>
        /// Logger shared by every method of this class.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
