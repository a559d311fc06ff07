/*
 * Helper for a tree read that opens and keeps the repository data the read needs, on first use. It
 * holds the index caches, the child item reader, a read pointer into the mapped revisions file,
 * the item name and tree caches, and the revision index and changesets of an explicit transaction.
 * Each getter creates its resource on the first call and returns the same one afterwards, so one
 * instance serves every tree of a ReadMany call, and the changeset fields it gathers build up
 * across them. The acquired pointers and the reader are released by DisposeTreeResolver or
 * ReleaseFiles; TreeReader calls DisposeTreeResolver in finally blocks.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Server;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Transactions;
using Codice.LogWrapper;

namespace DatalayerFs.Serializers.Tree
{
    internal class TreeResolver
    {
        internal TreeResolver(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            ItemNameCache itemNameCache,
            TreeCache treeCache,
            ExplicitTransactions transactions)
        {
            mRepId = repId;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mItemNameCache = itemNameCache;
            mTreeCache = treeCache;
            mTransactions = transactions;
            mOrgId = orgId;
        }

        internal ThreadSafeCache<int, long> GetRevisionsIndex()
        {
            if (mRepRevisionsIndex == null)
                mRepRevisionsIndex = mRevisionIndexCache.GetRepositoryCache(mOrgId, mRepId);

            return mRepRevisionsIndex;
        }

        internal ThreadSafeCache<int, long> GetChildrenIndex()
        {
            if (mRepChildrenIndex == null)
                mRepChildrenIndex = mChildItemIndexCache.GetRepositoryCache(mOrgId, mRepId);

            return mRepChildrenIndex;
        }

        internal ChildItemReader GetChildItemReader()
        {
            if (mChildItemReader == null)
            {
                mChildItemReader = ChildItemReader.Build(
                    mStorageFiles.GetRepositoryChildItemDataFile(mOrgId, mRepId));
            }

            return mChildItemReader;
        }

        /// <summary>
        /// Acquires the mapped pointer on the first call; it stays acquired until
        /// DisposeTreeResolver or ReleaseFiles releases it.
        /// </summary>
        internal unsafe byte* GetRevisionsReadPointer()
        {
            if (mRevisionsRawPointer == null)
            {
                if (mRevisionsFile == null)
                    mRevisionsFile = mStorageFiles.GetRepositoryRevisionsDataFile(mOrgId, mRepId);

                long size;
                mRevisionsRawPointer = mRevisionsFile.AcquireReadPointer(out size);
            }

            return mRevisionsRawPointer;
        }

        /// <summary>
        /// Built once, from the trId of the first call; later calls return the same dictionary
        /// whatever trId they pass. It is empty when no transaction applies.
        /// </summary>
        internal Dictionary<int, long> GetTransactionRevisionsIndex(Guid trId)
        {
            if (mTransactionRevisionsIndex == null)
                InitializeTransactionInfo(trId);

            return mTransactionRevisionsIndex;
        }

        /// <summary>
        /// Normally already acquired by InitializeTransactionInfo, and reacquired from the
        /// remembered file after ReleaseFiles. Returns null when no transaction revisions file was
        /// found, in which case the transaction index is empty.
        /// </summary>
        internal unsafe byte* GetTransactionRevisionsReadPointer()
        {
            if (mTransactionRevisionsRawPointer == null && mTransactionRevisionsFile != null)
            {
                long size;
                mTransactionRevisionsRawPointer = mTransactionRevisionsFile.AcquireReadPointer(out size);
            }

            return mTransactionRevisionsRawPointer;
        }

        /// <summary>
        /// Map from changeset id to fields, filled by the two Calculate methods and read by
        /// RevisionChangesetReader.
        /// </summary>
        internal Dictionary<int, RevisionChangesetReader.Fields> GetChangesetFieldsCache()
        {
            return mChangesetFields;
        }

        /// <summary>
        /// Collects the distinct changeset ids of the given revisions that are not yet in the map
        /// and reads only those rows from the changesets file. If every id is already known, no
        /// file is read.
        /// </summary>
        internal void CalculateChangesetFields(List<RevisionInfo> revisions)
        {
            HashSet<int> changesetIds = new HashSet<int>(revisions.Count);

            for (int i = 0; i < revisions.Count; i++)
            {
                int changesetId = (int)revisions[i].Changeset;

                if (mChangesetFields.ContainsKey(changesetId))
                    continue;

                changesetIds.Add(changesetId);
            }

            if (changesetIds.Count == 0)
                return;

            FindByChangesetIdsAnyState condition =
                new FindByChangesetIdsAnyState(changesetIds);

            List<ChangesetRow> csets = ChangesetReader.Read(condition,
                mStorageFiles.GetRepositoryChangesetsFile(mOrgId, mRepId));

            RevisionChangesetReader.AddChangesetInfoFieldsByRevision(
                mOrgId, mRepId,
                csets,
                mSeidCache,
                mChangesetFields);
        }

        /// <summary>
        /// Adds fields for every changeset of the transaction; does nothing when no transaction
        /// applies or it has no changesets.
        /// </summary>
        internal void CalculateTransactedChangesetFields(Guid trId)
        {
            if (mTransactionRevisionsIndex == null)
                InitializeTransactionInfo(trId);

            if (mTransactionCsets == null || mTransactionCsets.Count == 0)
                return;

            RevisionChangesetReader.AddChangesetInfoFieldsByRevision(
                mOrgId, mRepId,
                mTransactionCsets,
                mSeidCache,
                mChangesetFields);
        }

        internal LockedStorageFile GetRepositoryXlinkDataFile()
        {
            if (mXlinksFile == null)
                mXlinksFile = mStorageFiles.GetRepositoryXlinkDataFile(mOrgId, mRepId);

            return mXlinksFile;
        }

        /// <summary>
        /// Resolves a name offset through the reverse side of the bidirectional item name cache; an
        /// unknown offset throws NotSupportedException.
        /// </summary>
        internal string GetChildName(uint nameOffset)
        {
            if (mRepItemNameCache == null)
                mRepItemNameCache = mItemNameCache.GetRepositoryCache(mOrgId, mRepId);

            string name;

            if (!mRepItemNameCache.TryGetReverse(nameOffset, out name))
                throw new NotSupportedException(string.Format("Name offset {0} not found", nameOffset));

            return name;
        }

        /// <summary>
        /// Looks up a fully built subtree for the node's revision id, and never for xlinks. When
        /// the protection matches and FSComparer treats the names as equal, the cached node itself
        /// is returned. Otherwise a new node is built with the caller's name and protection around
        /// the cached RevInfo and children, so the cached instance keeps its own name.
        /// </summary>
        internal bool TryGetResolvedNodeFromCache(TreeNode unresolvedNode, out TreeNode resolvedNode)
        {
            if (XlinkTreeNode.IsXlinkNode(unresolvedNode))
            {
                // not supported
                resolvedNode = null;
                return false;
            }

            if (mRepNodeByRevIdCache == null)
            {
                mRepNodeByRevIdCache = mTreeCache.GetRepositoryTreeCache(
                    mOrgId, mRepId).GetNodeByRevIdCache();
            }

            TreeNode cachedNode;
            if (!mRepNodeByRevIdCache.TryGetRevisionNode((int)unresolvedNode.RevInfo.Id, out cachedNode))
            {
                resolvedNode = null;
                return false;
            }

            if (unresolvedNode.ItemFSProtection == cachedNode.ItemFSProtection &&
                FSComparer.Get().IsSameName(unresolvedNode.Name, cachedNode.Name))
            {
                resolvedNode = cachedNode;
                return true;
            }

            resolvedNode = new TreeNode(
                unresolvedNode.Name, cachedNode.RevInfo, unresolvedNode.ItemFSProtection);

            TreeNodeServer.SetChildren(resolvedNode, cachedNode, true);
            return true;
        }

        /// <summary>
        /// Null passes through; otherwise returns whatever the repository tree cache gives back for
        /// the added tree.
        /// </summary>
        internal TreeNode AddCompleteTreeToCache(TreeNode tree)
        {
            if (tree == null)
                return tree;

            return mTreeCache.GetRepositoryTreeCache(mOrgId, mRepId).AddCompleteTree(tree);
        }

        /// <summary>
        /// Searches the revisions file for revId with a find condition and returns -1 when it is
        /// missing; in these files it is called only to build the loaded-twice error.
        /// </summary>
        internal int GetRevisionChangeset(int revId)
        {
            FindByRevisionId condition = new FindByRevisionId(revId);
            RevisionRow revRow = RevisionReader.ReadFirst(condition,
                mStorageFiles.GetRepositoryRevisionsDataFile(mOrgId, mRepId));
            if (RevisionRow.IsEmpty(ref revRow))
                return -1;

            return revRow.ChangesetId;
        }

        /// <summary>
        /// Releases each resource in its own try block so one failure does not skip the others.
        /// Every error is logged, and the last one caught is rethrown after all three attempts.
        /// Unlike ReleaseFiles it leaves the fields set.
        /// </summary>
        internal unsafe void DisposeTreeResolver()
        {
            Exception exception = null;

            try
            {
                if (mRevisionsFile != null && mRevisionsRawPointer != null)
                    mRevisionsFile.ReleaseReadPointer();
            }
            catch (Exception ex)
            {
                LogDisposeError("revisions", ex);
                exception = ex;
            }

            try
            {
                if (mChildItemReader != null)
                    mChildItemReader.Dispose();
            }
            catch (Exception ex)
            {
                LogDisposeError("chdilrens", ex);
                exception = ex;
            }

            try
            {
                if (mTransactionRevisionsRawPointer != null && mTransactionRevisionsFile != null)
                    mTransactionRevisionsFile.ReleaseReadPointer();
            }
            catch (Exception ex)
            {
                LogDisposeError("transactions", ex);
                exception = ex;
            }

            if (exception != null)
                throw exception;
        }

        /// <summary>
        /// Releases the same resources without catching errors and clears the fields, so a later
        /// getter call acquires them again.
        /// </summary>
        internal unsafe void ReleaseFiles()
        {
            if (mRevisionsRawPointer != null)
            {
                mRevisionsFile.ReleaseReadPointer();
                mRevisionsRawPointer = null;
            }

            if (mChildItemReader != null)
            {
                mChildItemReader.Dispose();
                mChildItemReader = null;
            }

            if (mTransactionRevisionsRawPointer != null)
            {
                mTransactionRevisionsFile.ReleaseReadPointer();
                mTransactionRevisionsRawPointer = null;
            }
        }

        /// <summary>
        /// Always installs an empty index first, so the getter's null check will not run this
        /// again, even when no transaction applies.
        /// </summary>
        unsafe void InitializeTransactionInfo(Guid trId)
        {
            mTransactionRevisionsIndex = new Dictionary<int, long>();

            if (mTransactions == null)
                return;

            if (!mTransactions.IsExplicitTransactionOnRep(trId, mRepId))
                return;

            // Changesets are read before looking up the revisions file, so
            // CalculateTransactedChangesetFields has them even when the transaction has no
            // revisions file.
            mTransactionCsets = TransactionReader.ReadChangesets(trId, mTransactions.Files);

            if (!mTransactions.Files.TryGetTransactedFile(trId,
                TransactionFiles.ObjectType.Revision, out mTransactionRevisionsFile))
            {
                return;
            }

            long bytesCount;
            mTransactionRevisionsRawPointer = mTransactionRevisionsFile.AcquireReadPointer(out bytesCount);
            // Scans fixed-size rows starting at offset 10 in steps of 74 bytes (10, 84, 158 and so
            // on) and skips rows with a negative Id. If an Id repeats, the later row's offset
            // wins, and the pointer stays acquired for later reads.
            for (long offset = 10; offset < bytesCount; offset += 74)
            {
                RevisionRow* pRow = (RevisionRow*)(mTransactionRevisionsRawPointer + offset);

                if (pRow->Id < 0)
                    continue;

                mTransactionRevisionsIndex[pRow->Id] = offset;
            }
        }

        static void LogDisposeError(string fileName, Exception ex)
        {
            mLog.ErrorFormat("Error disposing TreeResolver {0} file: {1}{2}{3}",
                fileName, ex.Message, Environment.NewLine, ex.StackTrace);
        }

        /// <summary>
        /// Built up over the resolver's lifetime and never cleared.
        /// </summary>
        readonly Dictionary<int, RevisionChangesetReader.Fields> mChangesetFields =
            new Dictionary<int, RevisionChangesetReader.Fields>();

        ThreadSafeCache<int, long> mRepRevisionsIndex;
        ThreadSafeCache<int, long> mRepChildrenIndex;
        ThreadSafeBidirectionalCache<string, uint> mRepItemNameCache;
        RepositoryTreeCache.ThreadSafeNodeByRevIdCache mRepNodeByRevIdCache;
        ChildItemReader mChildItemReader;
        LockedStorageFile mXlinksFile;

        /// <summary>
        /// The pointer is non-null only while it is acquired from mRevisionsFile, and both release
        /// paths test it.
        /// </summary>
        IMemoryMappedStorageFile mRevisionsFile;
        unsafe byte* mRevisionsRawPointer;

        uint mOrgId;
        RepId mRepId;
        StorageFiles mStorageFiles;
        SeidCache mSeidCache;
        ChildItemIndexCache mChildItemIndexCache;
        RevisionIndexCache mRevisionIndexCache;
        ItemNameCache mItemNameCache;
        TreeCache mTreeCache;
        ExplicitTransactions mTransactions;

        Dictionary<int, long> mTransactionRevisionsIndex;
        IMemoryMappedStorageFile mTransactionRevisionsFile;
        List<ChangesetRow> mTransactionCsets;
        unsafe byte* mTransactionRevisionsRawPointer;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
