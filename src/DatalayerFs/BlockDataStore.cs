/*
 * Persists repository objects (items, revisions, child items, references, merges, changesets,
 * branches and labels) for one organization and repository, sending each write either to the files
 * of an explicit transaction or directly to the repository's storage files. The save methods for
 * items, changesets, branches and labels share one order: register writing activity, resolve owner
 * SEIDs (creating missing ones), write comments and names where the type has them, then either
 * hand the data to TransactionWriter and return, or write the repository file, update caches and
 * map object ids to a replication log entry. Comments and names are written before the transaction
 * check, so they reach repository files even inside an explicit transaction. Cache updates, usage
 * counters and replication mappings happen only on the direct path. The class keeps no mutable
 * state of its own; all state lives in the injected caches and files.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Serializers.Tree;
using DatalayerFs.Transactions;
using DatalayerFs.WritingActivity;

namespace DatalayerFs
{
    /// <summary>
    /// The interface members are implemented explicitly, so these operations are reachable only
    /// through an IBlockDataStore reference.
    /// </summary>
    class BlockDataStore : IBlockDataStore
    {
        /// <summary>
        /// Every dependency is kept in a readonly field. registerWritingActivity may be null, which
        /// only turns activity registration off.
        /// </summary>
        internal BlockDataStore(
            ISequences sequences,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            SeidCache seidCache,
            SeidActivator seidActivator,
            AclIdCache aclIdCache,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            BlobIndexCache blobIndexCache,
            ILockPerOrganization seidCreationLock,
            RegisterWritingActivity registerWritingActivity)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mTransactions = transactions;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mAclIdCAche = aclIdCache;
            mItemNameCache = itemNameCache;
            mChildItemIndexCache = childItemIndexCache;
            mRevisionIndexCache = revisionIndexCache;
            mBlobIndexCache = blobIndexCache;
            mSeidCreationLock = seidCreationLock;
            mRegisterWritingActivity = registerWritingActivity;
        }

        void IBlockDataStore.SaveItems(
            uint orgId,
            RepId repId,
            List<ItemInfo> items,
            long replicationLogId,
            Guid trId,
            IOperationProgress progress)
        {
            // SaveItems has no empty-list guard, so an empty list still registers activity and
            // calls the writers with empty lists.
            RegisterWritingActivity(orgId, repId);

            // seIds is parallel to items: seIds[i] is the SEID of the owner of items[i], and the
            // writers depend on that index pairing.
            List<int> seIds = ResolveAndCreateMissingOwners(
                orgId, repId, items);

            // Inside an explicit transaction the items go only to the transaction files, and no
            // replication log mapping is written.
            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteItems(
                    items, seIds, trId, mTransactions.Files);
                return;
            }

            ItemWriter.Write(
                items,
                seIds,
                mStorageFiles.GetRepositoryItemsFile(orgId, repId));

            MapObjectsToReplicationLog(
                orgId, repId, items, replicationLogId);
        }

        void IBlockDataStore.SaveRevisions(
            uint orgId,
            RepId repId,
            List<RevisionInfo> revInfos,
            List<RepObjectInfo> referenceRevisions,
            long replicationLogId,
            Guid trId,
            IOperationProgress progress)
        {
            // An empty list returns before activity is registered, unlike SaveItems.
            if (revInfos.Count == 0)
                return;

            RegisterWritingActivity(orgId, repId);

            // The returned SEIDs are discarded, but the call still creates any missing owner SEIDs
            // before the revisions are written.
            ResolveAndCreateMissingOwners(
                orgId, repId, revInfos);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteRevisions(
                    revInfos, trId, mTransactions.Files);
                return;
            }

            // The revision index cache for this repository is handed to the writer together with
            // the index and data files.
            RevisionWriter.Write(
                revInfos,
                mStorageFiles.GetRepositoryRevisionsIndexFile(orgId, repId),
                mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId),
                mRevisionIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

            MapObjectsToReplicationLog(
                orgId, repId, revInfos, replicationLogId);

            // Usage counters are updated only for revisions written directly, never for those held
            // in a transaction.
            ServerPartialUsage.AddRevisions(orgId, repId, revInfos.Count);
            // The threshold is 100*1024*1024 = 104,857,600 bytes, and the comparison is strict, so
            // a revision of exactly that size is not counted.
            ServerPartialUsage.AddFilesOver100Mb(
                orgId, repId, revInfos.Where(r => r.Size > 100*1024*1024).Count());
        }

        void IBlockDataStore.SaveChildItems(
            uint orgId,
            RepId repId,
            List<ChildItem> childitems,
            IOperationProgress progress)
        {
            RegisterWritingActivity(orgId, repId);

            // Delegates to the static SaveDirectoryChildren with this instance's files and caches.
            SaveDirectoryChildren(
                orgId, repId, childitems,
                mStorageFiles,
                mItemNameCache,
                mChildItemIndexCache);
        }

        void IBlockDataStore.FixReferences(
            uint orgId,
            RepId repId,
            List<RepObjectInfo> references,
            ObjectType type,
            long replicationLogId,
            Guid trId,
            IOperationProgress progress)
        {
            if (references.Count == 0)
                return;

            // Each reference id is converted to int, which is the form the reference writers
            // receive.
            List<int> ids = new List<int>();

            foreach (RepObjectInfo reference in references)
                ids.Add((int)reference.Id);

            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReferencesToFix(ids, trId, mTransactions.Files);
                return;
            }

            ReferenceWriter.Fix(ids,
                mStorageFiles.GetRepositoryReferencesFile(orgId, repId));
        }

        void IBlockDataStore.SaveReferences(
            uint orgId,
            RepId repId,
            List<DataObjectBase> references,
            Guid trId,
            IOperationProgress progress)
        {
            if (references.Count == 0)
                return;

            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteReferences(references, trId, mTransactions.Files);
                return;
            }

            ReferenceWriter.Write(references,
                mStorageFiles.GetRepositoryReferencesFile(orgId, repId));
        }

        void IBlockDataStore.FixParentRevReferences(
            uint orgId,
            RepId repId,
            List<long> references,
            Guid trId,
            IOperationProgress progress)
        {
            if (references.Count == 0)
                return;

            List<int> ids = new List<int>(references.Count);
            foreach (long reference in references)
                ids.Add((int)reference);

            // Activity is registered only after the empty check and the id conversion.
            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteParentRevReferencesToFix(ids, trId, mTransactions.Files);
                return;
            }

            RevisionWriter.FixParentReferences(ids,
                mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId));
        }

        void IBlockDataStore.FixParentCsetReferences(
            uint orgId,
            RepId repId,
            List<ChangesetInfo> csetReferences,
            Guid trId,
            IOperationProgress progress)
        {
            if (csetReferences.Count == 0)
                return;

            // Maps each changeset object id to its ChangesetId. Dictionary.Add throws if two
            // entries share the same object id.
            Dictionary<int, int> idsToFix =
                new Dictionary<int, int>();

            foreach (ChangesetInfo cset in csetReferences)
                idsToFix.Add((int)cset.Id, (int)cset.ChangesetId);

            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteParentChangesetReferencesToFix(
                    idsToFix, trId, mTransactions.Files);
                return;
            }

            ChangesetWriter.FixParentReferences(idsToFix,
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        void IBlockDataStore.SaveRevisionMerges(
            uint orgId,
            RepId repId,
            IList<RevisionMergeData> revisionmerges,
            Guid trId)
        {
            // This method has no empty-list guard and takes no progress argument.
            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteRevisionMerges(
                    revisionmerges, trId, mTransactions.Files);
                return;
            }

            RevisionMergeWriter.Write(
                revisionmerges,
                mStorageFiles.GetRepositoryRevisionMergesFile(orgId, repId));
        }

        void IBlockDataStore.SaveChangesets(
            uint orgId,
            RepId repId,
            List<ChangesetInfo> changesets,
            List<RepObjectInfo> changesetReferences,
            long replicationLogId,
            Guid trId,
            IOperationProgress progress)
        {
            RegisterWritingActivity(orgId, repId);

            List<int> seIds = ResolveAndCreateMissingOwners(
                orgId, repId, changesets);

            // Comments go to the blob index before the transaction check, so they are stored even
            // when the changesets themselves go to transaction files.
            WriteComments(orgId, repId, changesets);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteChangesets(
                    changesets, seIds, trId, mTransactions.Files);
                return;
            }

            ChangesetWriter.Write(changesets, seIds,
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));

            MapObjectsToReplicationLog(
                orgId, repId, changesets, replicationLogId);
        }

        void IBlockDataStore.SaveBranches(
            uint orgId,
            RepId repId,
            List<BranchInfo> branches,
            long replicationLogId,
            Guid trId,
            IOperationProgress progress)
        {
            RegisterWritingActivity(orgId, repId);

            List<int> seIds = ResolveAndCreateMissingOwners(
                orgId, repId, branches);

            WriteComments(orgId, repId, branches);

            // Branch names are written first because both writers need the name offsets, one per
            // branch in list order. The names are written to the repository file even inside a
            // transaction.
            List<long> namesOffsets = BranchWriter.WriteBranchNames(
                branches,
                mStorageFiles.GetRepositoryBranchNamesFile(orgId, repId));

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteBranches(
                    branches, namesOffsets, seIds,
                    trId, mTransactions.Files);
                return;
            }

            BranchWriter.WriteBranches(
                branches,
                namesOffsets,
                seIds,
                mStorageFiles.GetRepositoryBranchesFile(orgId, repId));

            // Each branch's ACL id is recorded in the cache only after the branch file write
            // succeeds on the direct path.
            UpdateAclIdCache(orgId, repId, branches
                .Select(b => ((int)b.Id, (int)b.FIdAcl)));

            MapObjectsToReplicationLog(orgId, repId, branches, replicationLogId);
        }

        void IBlockDataStore.SaveLabels(
            uint orgId,
            RepId repId,
            List<MarkerInfo> labels,
            long replicationLogId,
            Guid trId,
            IOperationProgress progress)
        {
            RegisterWritingActivity(orgId, repId);

            List<int> seIds = ResolveAndCreateMissingOwners(
                orgId, repId, labels);

            WriteComments(orgId, repId, labels);

            // Same pattern as branches: label names are written first, and their offsets are
            // paired by index with labels and seIds.
            List<long> namesOffsets = LabelWriter.WriteLabelNames(
                labels,
                mStorageFiles.GetRepositoryLabelNamesFile(orgId, repId));

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteLabels(
                    labels, namesOffsets, seIds,
                    trId, mTransactions.Files);
                return;
            }

            LabelWriter.WriteLabels(
                labels, namesOffsets, seIds,
                mStorageFiles.GetRepositoryLabelsFile(orgId, repId));

            UpdateAclIdCache(orgId, repId, labels
                .Select(l => ((int)l.Id, (int)l.FIdAcl)));

            MapObjectsToReplicationLog(orgId, repId, labels, replicationLogId);
        }

        void IBlockDataStore.UpdateLabeledCsets(
            uint orgId,
            RepId repId,
            IList<LabeledCset> labeledCsets,
            Guid trId,
            IOperationProgress progress)
        {
            if (labeledCsets.Count == 0)
                return;

            RegisterWritingActivity(orgId, repId);

            if (mTransactions.IsExplicitTransactionOnRep(repId, trId))
            {
                TransactionWriter.WriteLabeledCsetsToUpdate(
                    labeledCsets, trId, mTransactions.Files);

                return;
            }

            // Rewrites the changesets of existing labels in the labels file; nothing is added to
            // the replication log.
            LabelWriter.UpdateLabelChangesets(
                labeledCsets,
                mStorageFiles.GetRepositoryLabelsFile(orgId, repId));
        }

        /// <summary>
        /// Static so that callers can supply their own files and caches. Names must be written
        /// before child items, which are resolved through the same name cache.
        /// </summary>
        internal static void SaveDirectoryChildren(
            uint orgId,
            RepId repId,
            List<ChildItem> childItems,
            StorageFiles storageFiles,
            ItemNameCache itemNameCache,
            ChildItemIndexCache childItemIndexCache)
        {
            if (childItems.Count == 0)
                return;

            // Only names absent from the repository name cache are returned, and the HashSet
            // removes duplicates among the children.
            HashSet<string> newNames = ChildItemWriter.GetNewNames(
                childItems, itemNameCache.GetRepositoryCache(orgId, repId));

            if (newNames.Count > 0)
            {
                // Environment.TickCount is in milliseconds, so the logged difference is the
                // elapsed time of the name write.
                int timestamp = Environment.TickCount;
                NameWriter.Write(
                    newNames,
                    storageFiles.GetRepositoryItemNameFile(orgId, repId),
                    itemNameCache.GetRepositoryCache(orgId, repId));
                mLog.DebugFormat("Time writing new names {0} ms ({1})",
                    Environment.TickCount - timestamp, newNames.Count);
            }

            // Groups the children by the directory revision that owns them, which is the unit
            // ChildItemWriter.WriteChildItems consumes.
            List<ChildItemWriter.RevisionChildren> revisionChildren =
                ChildItemWriter.IndexChildrenByDirRevision(childItems);

            ChildItemWriter.WriteChildItems(
                orgId, repId,
                revisionChildren,
                itemNameCache,
                childItemIndexCache,
                storageFiles);
        }

        /// <summary>
        /// Collects the id and comment of each object whose comment is not null or empty into two
        /// parallel lists. Nothing is written when no object has a comment.
        /// </summary>
        void WriteComments<T>(uint orgId, RepId repId, List<T> objects)
            where T : RepObjectInfo
        {
            List<int> commentOwners = new List<int>();
            List<string> comments = new List<string>();
            foreach (T obj in objects)
            {
                RepObjectInfo repObject = (RepObjectInfo)obj;
                if (string.IsNullOrEmpty(repObject.Comment))
                    continue;

                commentOwners.Add((int)repObject.Id);
                comments.Add(repObject.Comment);
            }

            if (comments.Count == 0)
                return;

            // Comments are stored through the blob index file, and the repository's blob index
            // cache is passed for the writer to update.
            CommentWriter.WriteComments(
                orgId, repId, commentOwners, comments,
                mStorageFiles.GetRepositoryBlobIndexFile(orgId, repId),
                mBlobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
                mStorageFiles);
        }

        /// <summary>
        /// A new SeidStore is built on each call. It returns one SEID per object in list order,
        /// resolving every owner, including repeated ones, with forced user creation.
        /// </summary>
        List<int> ResolveAndCreateMissingOwners<T>(
            uint orgId, RepId repId, List<T> objects)
            where T : RepObjectInfo
        {
            SeidStore seidStore = new SeidStore(
                mSequences, mStorageFiles, mSeidCache, mSeidActivator, mSeidCreationLock);

            List<int> result = new List<int>(objects.Count);
            foreach (T obj in objects)
            {
                result.Add(seidStore.GetOrCreateSeid(
                    orgId, repId, obj.Owner, UserCreationControl.Active.Force));
            }

            return result;
        }

        /// <summary>
        /// Updates the ACL cache one (objectId, aclId) pair at a time, in enumeration order.
        /// </summary>
        void UpdateAclIdCache(
            uint orgId,
            RepId repId,
            IEnumerable<(int objectId, int aclId)> objectIdAndAclId)
        {
            foreach ((int objectId, int aclId) in objectIdAndAclId)
            {
                mAclIdCAche.UpdateRepositoryObjectAclId(
                    orgId, repId, objectId, aclId);
            }
        }

        void MapObjectsToReplicationLog<T>(
            uint orgId,
            RepId repId,
            List<T> objects,
            long replicationLogId)
            where T : RepObjectInfo
        {
            // A replicationLogId of -1 means the write is not tied to any replication log entry,
            // so nothing is mapped.
            if (replicationLogId == -1)
                return;

            List<int> objectIds = new List<int>();
            foreach (T obj in objects)
            {
                RepObjectInfo repObject = (RepObjectInfo)obj;
                objectIds.Add((int)repObject.Id);
            }

            // If the id is not found in the replication log file, -1 is returned and the mapping
            // is skipped. Otherwise every object id is written against that single offset.
            long replicationLogOffset = ReplicationLogReader.FindReplicationLogOffset(
                (int)replicationLogId,
                mStorageFiles.GetRepositoryReplicationLogFile(orgId, repId));
            if (replicationLogOffset == -1)
                return;

            ReplicationLogWriter.WriteReplicationLogMappings(
                objectIds, replicationLogOffset,
                mStorageFiles.GetRepositoryReplicationLogMappingFile(orgId, repId));
        }

        /// <summary>
        /// A null registrar makes this a no-op, so the class works without activity tracking.
        /// </summary>
        void RegisterWritingActivity(uint orgId, RepId repId)
        {
            if (mRegisterWritingActivity == null)
                return;

            mRegisterWritingActivity.For(orgId, repId);
        }

        readonly ISequences mSequences;
        readonly StorageFiles mStorageFiles;
        readonly ExplicitTransactions mTransactions;
        readonly SeidCache mSeidCache;
        readonly SeidActivator mSeidActivator;
        readonly AclIdCache mAclIdCAche;
        readonly ItemNameCache mItemNameCache;
        readonly ChildItemIndexCache mChildItemIndexCache;
        readonly RevisionIndexCache mRevisionIndexCache;
        readonly BlobIndexCache mBlobIndexCache;

        readonly ILockPerOrganization mSeidCreationLock;
        readonly RegisterWritingActivity mRegisterWritingActivity;

        /// <summary>
        /// Shared by every instance, and used only by the static SaveDirectoryChildren for timing
        /// output.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger(
            "datalayerfs");
    }
}
