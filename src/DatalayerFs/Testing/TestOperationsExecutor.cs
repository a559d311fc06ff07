/*
 * Provides test operations that write rows directly into one organization's storage files and then
 * bring the in-memory caches in line with what was written. Every operation is scoped to the
 * organization id given at construction and finds its target file through StorageFiles. ACL writes
 * clear the matching ACL cache. Seid writes fill the seid cache and notify the activator. Trigger,
 * replication-log and branch changes update or clear the ACL id cache. The remaining members only
 * read state: index existence, pending transactions, storage file handles and blob data file
 * counts.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Utils;
using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Transactions;

namespace DatalayerFs.Testing
{
    public class TestOperationsExecutor
    {
        /// <summary>
        /// Reflects the mode of the storage files; the executor keeps no setting of its own.
        /// </summary>
        public bool IsHighPerformanceModeEnabled
        {
            get{ return mStorageFiles.IsHighPerformanceModeEnabled; }
        }

        internal TestOperationsExecutor(
            uint orgId,
            StorageFiles storageFiles,
            AclCache aclCache,
            AclIdCache aclIdCache,
            SeidCache seidCache,
            SeidActivator seidActivator,
            ExplicitTransactions transactions,
            BlobIndexCache blobIndexCache)
        {
            mStorageFiles = storageFiles;
            mBlobIndexCache = blobIndexCache;
            mAclCache = aclCache;
            mAclIdCache = aclIdCache;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mTransactions = transactions;
            mOrgId = orgId;
        }

        public void SetChangesetAsIncomplete(RepId repId, int csetObjId)
        {
            ChangesetWriter.SetChangesetAsIncomplete(
                csetObjId, mStorageFiles.GetRepositoryChangesetsFile(mOrgId, repId));
        }

        /// <summary>
        /// Index entries are keyed by object id, segment and data type. Because the caller gives no
        /// type, each EnumDataType value is tried in turn, and the first cached hit returns true.
        /// The segment is reinterpreted as ulong, so a negative value becomes a very large segment
        /// number.
        /// </summary>
        public bool IsExistingIndex(RepId repId, int objId, long segment)
        {
            ThreadSafeCache<DataRequest, long> indexes =
                mBlobIndexCache.GetRepositoryCache(mOrgId, repId);

            DataRequest request = new DataRequest();
            request.objId = objId;
            request.segment = (ulong)segment;

            foreach(EnumDataType type in Enum.GetValues(typeof(EnumDataType)))
            {
                request.type = type;

                if (indexes.Contains(request))
                    return true;
            }

            return false;
        }

        public void WriteRepositoriesAclInheritance(int aclId, int aclEntryId, int aclInhId)
        {
            AclInheritanceEntryWriter.WriteSingle(
                aclId, aclEntryId, aclInhId,
                mStorageFiles.GetRepositoriesAclInheritanceEntryFile(mOrgId));

            // Cleared after the write so later lookups for the organization's repositories-level
            // ACLs don't use entries cached before this row existed.
            mAclCache.ClearRepositoriesCache(mOrgId);
        }

        public void WriteRepositoriesAclEntry(
            int aclId, int entryId, int seidId, int granted, int denied)
        {
            AclEntryWriter.WriteSingleForTesting(aclId, entryId, seidId,
                granted, denied, mStorageFiles.GetRepositoriesAclEntryFile(mOrgId));

            mAclCache.ClearRepositoriesCache(mOrgId);
        }

        public void WriteRepositoryAclInheritance(
            RepId repId, int aclId, int aclEntryId, int aclInhId)
        {
            AclInheritanceEntryWriter.WriteSingle(
                aclId, aclEntryId, aclInhId,
                mStorageFiles.GetRepositoryAclInheritanceEntryFile(mOrgId, repId));

            mAclCache.ClearRepositoryCache(mOrgId, repId);
        }

        public void WriteAcl(RepId repId, int aclId, int creatorId)
        {
            // Only Id and CreatorId are set; the other AclRow fields keep their default values.
            AclRow aclRow = new AclRow();
            aclRow.Id = aclId;
            aclRow.CreatorId = creatorId;

            AclWriter.Write(ref aclRow, mStorageFiles.GetRepositoryAclFile(mOrgId, repId));

            mAclCache.ClearRepositoryCache(mOrgId, repId);
        }

        public void WriteRepositoriesSeid(UInt32 orgId, int seidId, SEID seid, bool bIsActive)
        {
            // The duplicate SEID value is checked before the duplicate numeric id, so a call that
            // repeats both reports the SEID. The caches are checked and updated under the
            // executor's own organization id, while the orgId argument goes only to the activator.
            if (mSeidCache.GetRepositoriesCache(mOrgId).ContainsReverseKey(seid))
                throw new NotSupportedException(
                    string.Format("Seid {0} already exists on repositories", seid.Data));

            if (mSeidCache.GetRepositoriesCache(mOrgId).ContainsDirectKey(seidId))
                throw new NotSupportedException(
                    string.Format("SeidId {0} already exists on repositories", seidId));

            SeidRow seidRow = new SeidRow(seidId, seid.Data, seid.IsGroup, bIsActive);

            // The row reaches the file before the cache and the activator learn of it, so if the
            // write throws, neither of them is updated.
            SeidWriter.Write(seidRow, mStorageFiles.GetRepositoriesSeidFile(mOrgId));

            mSeidCache.SetRepositoriesSeid(mOrgId, seidId, seid);

            mSeidActivator.AddNewSeid(orgId, seid, bIsActive);
        }

        public void WriteRepositorySeid(
            UInt32 orgId, RepId repId, int seidId, SEID seid, bool bIsActive)
        {
            // Same order as the repositories-level variant, but the value check goes through
            // ExistsRepositorySeid and the id check through the repository's own cache.
            if (mSeidCache.ExistsRepositorySeid(mOrgId, repId, seid))
                throw new NotSupportedException(string.Format(
                    "Seid {0} already exists on repository {1}", seid.Data, repId));

            if (mSeidCache.GetRepositoryCache(mOrgId, repId).ContainsDirectKey(seidId))
                throw new NotSupportedException(string.Format(
                    "SeidId {0} already exists on repository {1}", seidId, repId));

            SeidRow seidRow = new SeidRow(seidId, seid.Data, seid.IsGroup, bIsActive);

            SeidWriter.Write(seidRow, mStorageFiles.GetRepositorySeidFile(mOrgId, repId));

            mSeidCache.SetRepositorySeid(mOrgId, repId, seidId, seid);

            mSeidActivator.AddNewSeid(orgId, seid, bIsActive);
        }

        public void WriteTrigger(
            long id,
            int position,
            string name,
            short type,
            short eventType,
            string path,
            string filter,
            int ownerId,
            long aclId)
        {
            TriggerInfo triggerInfo = new TriggerInfo();
            triggerInfo.EventType = (EnumTriggerEventType)eventType;
            triggerInfo.Filter = filter;
            // id is narrowed to int here, and aclId in the calls below, so callers must keep both
            // within int range.
            triggerInfo.Id = (int)id;
            triggerInfo.Name = name;
            triggerInfo.Path = path;
            triggerInfo.Position = position;
            triggerInfo.Type = (EnumTriggerType)type;

            TriggerWriter.Write(
                triggerInfo, ownerId, (int)aclId, mStorageFiles.GetRepositoriesTriggersFile(mOrgId));

            // Records the trigger's ACL id in the cache directly instead of clearing the cache.
            mAclIdCache.UpdateTriggerAclId(mOrgId, (int)id, (int)aclId);
        }

        public void WriteRepository(
            long id,
            uint moduleId,
            string name,
            long ownerId,
            Guid guid)
        {
            // Names are shared: an existing entry in the repository names file is reused. A result
            // of -1 from the lookup means the name is appended and the new offset is used.
            long nameOffset = NameReader.FindNameOffset(
                name, mStorageFiles.GetRepositoryNamesFile(mOrgId));

            if (nameOffset == -1)
                nameOffset = NameWriter.Write(name, mStorageFiles.GetRepositoryNamesFile(mOrgId));

            // The row is stamped with the current time in ticks, and the two fields after the
            // timestamp take RepId.Invalid's id and module id. id and nameOffset are narrowed to
            // uint and ownerId to int.
            RepositoryRow repoRow = new RepositoryRow(
                (uint)id,
                moduleId,
                guid,
                SystemDateTime.GetDateTime().Ticks,
                RepId.Invalid.Id,
                RepId.Invalid.DeprecatedModuleId,
                (int)ownerId,
                (uint)nameOffset,
                1,
                0);

            RepositoryWriter.Write(
                ref repoRow, mStorageFiles.GetRepositoriesFile(mOrgId));
        }

        public void WriteReplicationSource(
            RepId repId, long objId, string server, string repository, Guid guid)
        {
            ReplicationSource replSource = new ReplicationSource();
            replSource.GUID = guid;
            replSource.ObjId = objId;
            replSource.Repository = repository;
            replSource.Server = server;

            ReplicationSourceWriter.Write(replSource,
                mStorageFiles.GetRepositoryReplicationSourcesFile(mOrgId, repId));
        }

        public void WriteAclEntry(
            RepId repId, int aclId, int entryId, int seidId, int granted, int denied)
        {
            AclEntryWriter.WriteSingleForTesting(aclId, entryId, seidId,
                granted, denied, mStorageFiles.GetRepositoryAclEntryFile(mOrgId, repId));

            mAclCache.ClearRepositoryCache(mOrgId, repId);
        }

        public bool ExistObjectsWithoutOwner(RepId repId)
        {
            return OwnerQuery.ExistObjectsWithoutOwner(mOrgId, repId, mStorageFiles);
        }

        public void WriteReplicationLog(RepId repId, int objId, int ownerId, int repSourceId)
        {
            ReplicationLogRow replRow = new ReplicationLogRow();
            replRow.Id = objId;
            replRow.OwnerId = ownerId;
            replRow.ReplicationSourceId = repSourceId;
            // Unlike WriteRepository, the timestamp comes from DateTime.UtcNow rather than
            // SystemDateTime, and the row is always marked as not a package replication.
            replRow.Timestamp = DateTime.UtcNow.Ticks;
            replRow.IsPackageReplication = false;

            ReplicationLogWriter.Write(ref replRow,
                mStorageFiles.GetRepositoryReplicationLogFile(mOrgId, repId));

            // Clears the ACL id cache, not the ACL cache, for this repository.
            mAclIdCache.ClearRepositoryCache(mOrgId, repId);
        }

        public void UpdateBranchId(RepId repId, int oldBrId, int newBrId)
        {
            BranchWriter.UpdateBranchId(
                oldBrId, newBrId,
                mStorageFiles.GetRepositoryBranchesFile(mOrgId, repId));

            // The cache is cleared before the lookup. The ACL id found for oldBrId is then stored
            // under newBrId, so lookups by the new branch id return the old id's ACL.
            mAclIdCache.ClearRepositoryCache(mOrgId, repId);
            int aclId = mAclIdCache.GetRepositoryObjectAclId(mOrgId, repId, oldBrId);
            mAclIdCache.UpdateRepositoryObjectAclId(mOrgId, repId, newBrId, aclId);
        }

        public List<Guid> GetExistingTransactions()
        {
            // Both transaction members work on the transaction files of mTransactions;
            // CleanTransaction clears the files of a single transaction id.
            return mTransactions.Files.GetExistingTransactions();
        }

        public void CleanTransaction(Guid trId)
        {
            mTransactions.Files.ClearFiles(trId);
        }

        public IMemoryMappedStorageFile GetRepositoryRevisionsIndexFile(RepId repId)
        {
            return mStorageFiles.GetRepositoryRevisionsIndexFile(mOrgId, repId);
        }

        public uint GetRepositoryBlobDataNumFiles(RepId repId)
        {
            return mStorageFiles.Paths.GetRepositoryBlobDataNumFiles(mOrgId, repId);
        }

        public uint GetRepositoryBlobDataLastFileNumber(RepId repId)
        {
            return mStorageFiles.GetRepositoryBlobDataLastFileNumber(mOrgId, repId);
        }

        /// <summary>
        /// References passed in by the constructor; the executor creates none of them.
        /// </summary>
        StorageFiles mStorageFiles;
        BlobIndexCache mBlobIndexCache;
        AclCache mAclCache;
        AclIdCache mAclIdCache;
        SeidCache mSeidCache;
        SeidActivator mSeidActivator;
        ExplicitTransactions mTransactions;
        readonly uint mOrgId;
    }
}
