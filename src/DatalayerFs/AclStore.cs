/*
 * Writes ACLs, their entries and inheritance entries, and the links from objects to ACL ids, then
 * brings AclCache and AclIdCache in line with what was written. Each operation is routed by the
 * ACL's creator object: the repository server and triggers use organization-level files, sequences
 * and caches, while repositories and repository objects use those of their repository. For
 * repository-level creators inside an explicit transaction, rows go to the transaction files
 * instead of storage files, old entries are not deleted, and repository-object ACLs are handed to
 * the transaction instead of the caches. Each public write first reports writing activity when a
 * reporter was supplied.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Transactions;
using DatalayerFs.WritingActivity;

namespace DatalayerFs
{
    internal class AclStore : IAclStore
    {
        internal AclStore(
            ISequences sequences,
            StorageFiles storageFiles,
            ExplicitTransactions transactions,
            SeidCache seidCache,
            SeidActivator seidActivator,
            AclCache aclCache,
            AclIdCache aclIdCache,
            ILockPerOrganization seidCreationLock,
            RegisterWritingActivity registerWritingActivity)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mTransactions = transactions;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mAclCache = aclCache;
            mAclIdCache = aclIdCache;
            mSeidCreationLock = seidCreationLock;
            mRegisterWritingActivity = registerWritingActivity;
        }

        /// <summary>
        /// The order matters: the creator of the ACL row is rewritten, the old entries and
        /// inheritance entries are removed before new ones are written under the same ACL id, and
        /// the caches are updated last with the Acl as passed.
        /// </summary>
        void IAclStore.UpdateAcl(uint orgId, Acl acl, Guid trId)
        {
            RegisterWritingActivityForCreatorObject(orgId, acl.CreatorObject);
            UpdateAclCreator(orgId, acl, trId);
            DeleteAclInheritanceAndEntries(orgId, acl, trId);
            CreateAclEntries(orgId, (int)acl.AclId, acl.Entries, acl.CreatorObject, trId);
            CreateAclInheritedEntries(orgId, (int)acl.AclId, acl.Inheritance, acl.CreatorObject, trId);
            UpdateAclCache(orgId, acl, trId);
        }

        long IAclStore.CreateAcl(
            uint orgId,
            Acl acl,
            Guid trId)
        {
            RegisterWritingActivityForCreatorObject(orgId, acl.CreatorObject);
            // CreateAcl stores a newly allocated id into acl.AclId when it is -1, so the following
            // steps and UpdateAclCache see that id, and the caller gets it back as well.
            int newAclId = CreateAcl(orgId, acl, trId);
            CreateAclEntries(orgId, newAclId, acl.Entries, acl.CreatorObject, trId);
            CreateAclInheritedEntries(orgId, newAclId, acl.Inheritance, acl.CreatorObject, trId);
            UpdateAclCache(orgId, acl, trId);
            return newAclId;
        }

        /// <summary>
        /// Activity is reported before the lookup, so it is reported even when no record ends up
        /// updated.
        /// </summary>
        void IAclStore.UpdateRepObjectAcl(uint orgId, RepId repId, long objId, ObjectType objectType, long aclId)
        {
            RegisterWritingActivityForRepository(orgId, repId);

            // When no record for the object was updated, the id cache is left unchanged.
            if (!TryUpdateObjectTypeAclId(orgId, repId, objId, objectType, aclId, mStorageFiles))
                return;

            mAclIdCache.UpdateRepositoryObjectAclId(orgId, repId, (int)objId, (int)aclId);
        }

        void IAclStore.UpdateTriggerAcl(uint orgId, long triggerId, long aclId)
        {
            // Triggers are organization-level objects, so both the triggers file and the trigger
            // id cache are per organization.
            RegisterWritingActivityForRepositories(orgId);
            TriggerWriter.UpdateAcl((int)triggerId, (int)aclId, mStorageFiles.GetRepositoriesTriggersFile(orgId));
            mAclIdCache.UpdateTriggerAclId(orgId, (int)triggerId, (int)aclId);
        }

        void IAclStore.CleanRepositoriesAclCache(uint orgId)
        {
            mAclCache.ClearRepositoriesCache(orgId);
            mAclIdCache.ClearRepositoriesCache(orgId);
        }

        /// <summary>
        /// Only the repository's ACL id cache is cleared; cached Acl objects stay.
        /// </summary>
        void IAclStore.CleanAclCache(uint orgId, RepId repId)
        {
            mAclIdCache.ClearRepositoryCache(orgId, repId);
        }

        void IAclStore.CleanAclCachesForTesting()
        {
            mAclCache.ClearAllForTesting();
            mAclIdCache.ClearAllForTesting();
        }

        /// <summary>
        /// Offsets of all rows for the ACL id are collected first and then removed with one
        /// DeleteMany call.
        /// </summary>
        internal static void DeleteAclEntries(int aclId, IMemoryMappedStorageFile file)
        {
            List<long> aclEntryOffsets = AclEntryReader.ReadOffsets(new FindByAclEntryAclId(aclId), file);
            ObjectRemover.DeleteMany(aclEntryOffsets, file);
        }

        internal static void DeleteAclInheritedEntries(int aclId, IMemoryMappedStorageFile file)
        {
            List<long> aclEntryOffsets = AclInheritanceEntryReader.ReadOffsets(new FindByAclInheritanceEntryAclId(aclId), file);
            ObjectRemover.DeleteMany(aclEntryOffsets, file);
        }

        private int CreateAcl(uint orgId, Acl acl, Guid trId)
        {
            // -1 marks an ACL with no id yet; the new id comes from the organization-level object
            // sequence for server and trigger creators and from the repository ACL sequence
            // otherwise, and is written back into acl.
            if (acl.AclId == -1)
                acl.AclId = GetNewAclId(orgId, acl.CreatorObject);

            AclRow aclRow = new AclRow();

            aclRow.Id = (int)acl.AclId;
            // Repository and server ACLs get creator id -1, which is what
            // AclQuery.LoadRepositoryAclId searches for.
            aclRow.CreatorId = GetObjIdFromSOT(acl.CreatorObject);

            if (IsExplicitTransaction(acl.CreatorObject, trId))
            {
                // In an explicit transaction the row goes only to the transaction files and the
                // storage ACL file is not written.
                TransactionWriter.WriteAcl(ref aclRow, trId, mTransactions.Files);
                return aclRow.Id;
            }

            AclWriter.Write(ref aclRow, GetAclFile(orgId, acl.CreatorObject));

            return aclRow.Id;
        }

        private void CreateAclEntries(
            uint orgId,
            int aclId,
            AclEntry[] aclEntries,
            SOT creatorObject,
            Guid trId)
        {
            if (aclEntries == null || aclEntries.Length == 0)
                return;

            // One sequence call reserves ids for the whole batch, and the returned value is passed
            // as firstId. Example: three entries make one call with count 3 and one write of three
            // rows.
            int firstId = GetNewSecurityObjectIds(orgId, creatorObject, aclEntries.Length);

            // Seid ids are resolved before writing so the array lines up index by index with
            // aclEntries.
            int[] aclEntrySeidIds = GetAclEntrySeidIds(orgId, aclEntries, creatorObject);

            if (IsExplicitTransaction(creatorObject, trId))
            {
                TransactionWriter.WriteAclEntries(
                    aclId, firstId, aclEntries, aclEntrySeidIds, trId, mTransactions.Files);
                return;
            }

            AclEntryWriter.Write(
                aclId, firstId, aclEntries, aclEntrySeidIds, GetAclEntriesFile(orgId, creatorObject));
        }

        private int[] GetAclEntrySeidIds(uint orgId, AclEntry[] aclEntries, SOT creatorObject)
        {
            int[] result = new int[aclEntries.Length];

            // A SeidStore is built on each call over the shared sequences, files, cache and lock;
            // seids missing for an entry are created with DontForce, unlike the Force used for
            // access token owners.
            SeidStore seidStore = new SeidStore(
                mSequences, mStorageFiles, mSeidCache, mSeidActivator, mSeidCreationLock);

            // Server and trigger ACLs reference organization-level seids, while repository and
            // repository-object ACLs reference seids of their own repository.
            if (IsRepositoriesObject(creatorObject))
            {
                for (int i = 0; i < aclEntries.Length; i++)
                    result[i] = seidStore.GetOrCreateRepositoriesSeid(
                        orgId, aclEntries[i].Seid, UserCreationControl.Active.DontForce);
                return result;
            }

            RepId repId = GetObjectRepId(creatorObject);

            for (int i = 0; i < aclEntries.Length; i++)
                result[i] = seidStore.GetOrCreateSeid(
                    orgId, repId, aclEntries[i].Seid, UserCreationControl.Active.DontForce);

            return result;
        }

        private void CreateAclInheritedEntries(
            uint orgId,
            int aclId,
            AclInheritanceEntry[] aclInheritanceEntries,
            SOT creatorObject,
            Guid trId)
        {
            if (aclInheritanceEntries == null || aclInheritanceEntries.Length == 0)
                return;

            // Inheritance entries draw their ids from the same sequence as ACL entries, one batch
            // per call.
            int firstId = GetNewSecurityObjectIds(orgId, creatorObject, aclInheritanceEntries.Length);

            if (IsExplicitTransaction(creatorObject, trId))
            {
                TransactionWriter.WriteAclInheritanceEntries(
                    aclId, firstId, aclInheritanceEntries, trId, mTransactions.Files);
                return;
            }

            AclInheritanceEntryWriter.Write(
                aclId, firstId, aclInheritanceEntries, GetAclInheritanceEntriesFile(orgId, creatorObject));
        }

        private void UpdateAclCreator(uint orgId, Acl acl, Guid trId)
        {
            int objId = GetObjIdFromSOT(acl.CreatorObject);

            if (IsExplicitTransaction(acl.CreatorObject, trId))
            {
                // In a transaction the creator change is recorded as a transaction entry for the
                // ACL id instead of rewriting the ACL row.
                TransactionWriter.WriteAclUpdate((int)acl.AclId, objId, trId, mTransactions.Files);
                return;
            }

            AclWriter.UpdateCreator((int)acl.AclId, objId, GetAclFile(orgId, acl.CreatorObject));
        }

        private void DeleteAclInheritanceAndEntries(uint orgId, Acl acl, Guid trId)
        {
            // Explicit transactions do not need to delete the old aclentries and aclinheritanceentries, since they read them from the previous committed changes.
            // We only load the repositorysecuredobjects from the previous transaction state and from the committed changes.
            if (IsExplicitTransaction(acl.CreatorObject, trId))
                return;

            DeleteAclEntries((int)acl.AclId, GetAclEntriesFile(orgId, acl.CreatorObject));
            DeleteAclInheritedEntries((int)acl.AclId, GetAclInheritanceEntriesFile(orgId, acl.CreatorObject));
        }

        private bool IsExplicitTransaction(SOT creatorObject, Guid trId)
        {
            // Server and trigger creators are never part of an explicit transaction; for the rest
            // the check is made per repository and transaction id.
            if (IsRepositoriesObject(creatorObject))
                return false;

            return mTransactions.IsExplicitTransactionOnRep(GetObjectRepId(creatorObject), trId);
        }

        private int GetNewAclId(uint orgId, SOT creatorObject)
        {
            if (IsRepositoriesObject(creatorObject))
                return mSequences.GetNextRepositoriesObjectId();

            return mSequences.GetNextRepositoryAclId(orgId, GetObjectRepId(creatorObject));
        }

        private int GetNewSecurityObjectIds(uint orgId, SOT creatorObject, int count)
        {
            if (IsRepositoriesObject(creatorObject))
                return mSequences.GetNextRepositoriesObjectIds(count);

            return mSequences.GetNextRepositoryObjectIds(orgId, GetObjectRepId(creatorObject), count);
        }

        private IMemoryMappedStorageFile GetAclEntriesFile(uint orgId, SOT creatorObject)
        {
            if (IsRepositoriesObject(creatorObject))
                return mStorageFiles.GetRepositoriesAclEntryFile(orgId);

            return mStorageFiles.GetRepositoryAclEntryFile(orgId, GetObjectRepId(creatorObject));
        }

        private IMemoryMappedStorageFile GetAclFile(uint orgId, SOT creatorObject)
        {
            if (IsRepositoriesObject(creatorObject))
                return mStorageFiles.GetRepositoriesAclFile(orgId);

            return mStorageFiles.GetRepositoryAclFile(orgId, GetObjectRepId(creatorObject));
        }

        private IMemoryMappedStorageFile GetAclInheritanceEntriesFile(uint orgId, SOT creatorObject)
        {
            if (IsRepositoriesObject(creatorObject))
                return mStorageFiles.GetRepositoriesAclInheritanceEntryFile(orgId);

            return mStorageFiles.GetRepositoryAclInheritanceEntryFile(orgId, GetObjectRepId(creatorObject));
        }

        /// <summary>
        /// Expects a repository or repository object, and any other creator makes the cast throw
        /// InvalidCastException, so every caller here checks IsRepositoriesObject first.
        /// </summary>
        private RepId GetObjectRepId(SOT creatorObject)
        {
            if (creatorObject is SOTRepository)
                return ((SOTRepository)creatorObject).RepId;

            return ((SOTRepObject)creatorObject).RepId;
        }

        private static bool TryUpdateObjectTypeAclId(
            uint orgId,
            RepId repId,
            long objId,
            ObjectType objectType,
            long aclId,
            StorageFiles storageFiles)
        {
            // Each known object type is updated in its own repository file, and the number passed
            // with it is the structSize used to read that file's records.
            switch (objectType)
            {
                case ObjectType.Branch:
                    return TryUpdateAclId(
                        objId, aclId, 52, storageFiles.GetRepositoryBranchesFile(orgId, repId));
                case ObjectType.Marker:
                    return TryUpdateAclId(
                        objId, aclId, 48, storageFiles.GetRepositoryLabelsFile(orgId, repId));
                case ObjectType.Attribute:
                    return TryUpdateAclId(
                        objId, aclId, 44, storageFiles.GetRepositoryAttributesFile(orgId, repId));
                case ObjectType.SecuredItem:
                    return TryUpdateAclId(
                        objId, aclId, 32, storageFiles.GetRepositorySecuredItemsFile(orgId, repId));
                case ObjectType.Link:
                    return TryUpdateAclId(
                        objId, aclId, 44, storageFiles.GetRepositoryLinksFile(orgId, repId));
                case ObjectType.RepObject:
                case ObjectType.Unknown:
                    // For a generic or unknown object, each candidate file is tried with the
                    // struct size at the same index, the first file holding the object wins, and
                    // secured paths are tried last.
                    IMemoryMappedStorageFile[] tryFiles = RepositoryAclObjects.TryGetFiles(
                        orgId, repId, storageFiles);

                    for (int i = 0; i < tryFiles.Length; i++)
                        if (TryUpdateAclId(objId, aclId, RepositoryAclObjects.StructSizes[i], tryFiles[i]))
                            return true;

                    return TryUpdateSecuredPathAclId(orgId, repId, objId, aclId, storageFiles);
                // Any other object type updates nothing and returns false, so UpdateRepObjectAcl
                // leaves the cache alone.
                default:
                    return false;
            }
        }

        private static bool IsRepositoriesObject(SOT creatorObject)
        {
            return creatorObject is SOTRepositoryServer || creatorObject is SOTTrigger;
        }

        private static bool TryUpdateAclId(
            long objId,
            long aclId,
            int structSize,
            IMemoryMappedStorageFile file)
        {
            // A null file counts as not holding the object, so the search moves on to the next
            // candidate.
            if (file == null)
                return false;

            long offset = AclObjectReader.ReadOffset((int)objId, structSize, file);
            // -1 means the object id was not found in this file.
            if (offset == -1)
                return false;

            AclObjectWriter.UpdateObjectAcl(offset, (int)aclId, file);
            return true;
        }

        private static bool TryUpdateSecuredPathAclId(
            uint orgId,
            RepId repId,
            long objId,
            long aclId,
            StorageFiles storageFiles)
        {
            LockedStorageFile fileAndLock = storageFiles.GetRepositorySecuredPathsFile(orgId, repId);

            // Secured paths are read and rewritten as a whole row, with only AclId changed,
            // instead of through the per-object ACL update.
            SecuredPathRow securedPathRow = SecuredPathReader.ReadFirst(new FindBySecuredPathId((int)objId), fileAndLock);

            if (SecuredPathRow.IsEmpty(ref securedPathRow))
                return false;

            securedPathRow.AclId = (int)aclId;

            SecuredPathWriter.Update(ref securedPathRow, fileAndLock);

            return true;
        }

        private void UpdateAclCache(uint orgId, Acl acl, Guid trId)
        {
            // Repository-object ACLs in an explicit transaction are kept by the transaction and
            // not put into the caches; the other kinds update both caches at once.
            if (acl.CreatorObject is SOTRepObject)
            {
                SOTRepObject sot = (SOTRepObject)acl.CreatorObject;

                if (mTransactions.IsExplicitTransactionOnRep(sot.RepId, trId))
                {
                    mTransactions.AddTransactedAcl(acl, trId);
                    return;
                }

                mAclIdCache.UpdateRepositoryObjectAclId(orgId, sot.RepId, (int)sot.ObjId, (int)acl.AclId);
                mAclCache.UpdateRepositoryAcl(orgId, sot.RepId, acl);
                return;
            }

            // Repository ACLs update the caches without a transaction check.
            if (acl.CreatorObject is SOTRepository)
            {
                SOTRepository sot = (SOTRepository)acl.CreatorObject;
                mAclIdCache.UpdateRepositoryAclId(orgId, sot.RepId, (int)acl.AclId);
                mAclCache.UpdateRepositoryAcl(orgId, sot.RepId, acl);
                return;
            }

            if (acl.CreatorObject is SOTRepositoryServer)
            {
                mAclCache.UpdateRepositoriesAcl(orgId, acl);
                mAclIdCache.UpdateRepositoryServerAclId(orgId, (int)acl.AclId);
                return;
            }

            if (acl.CreatorObject is SOTTrigger)
            {
                mAclCache.UpdateRepositoriesAcl(orgId, acl);
                mAclIdCache.UpdateTriggerAclId(orgId, (int)((SOTTrigger)acl.CreatorObject).ObjId, (int)acl.AclId);
                return;
            }

            throw new NotSupportedException(string.Format("Not suppoted Sot {0}", acl.CreatorObject));
        }

        private static int GetObjIdFromSOT(SOT obj)
        {
            // Server and repository ACLs have no creator object id and use -1; triggers and
            // repository objects use their object id narrowed to int.
            if (obj is SOTRepositoryServer)
                return -1;

            if (obj is SOTRepository)
                return -1;

            if (obj is SOTTrigger)
                return (int)((SOTTrigger)obj).ObjId;

            return (int)((SOTRepObject)obj).ObjId;
        }

        /// <summary>
        /// Chooses the organization-level or the repository-level report from the kind of creator.
        /// </summary>
        private void RegisterWritingActivityForCreatorObject(uint orgId, SOT creatorObject)
        {
            if (IsRepositoriesObject(creatorObject))
            {
                RegisterWritingActivityForRepositories(orgId);
                return;
            }

            RegisterWritingActivityForRepository(orgId, GetObjectRepId(creatorObject));
        }

        private void RegisterWritingActivityForRepositories(uint orgId)
        {
            // The reporter is optional; when it is null, no activity is reported.
            if (mRegisterWritingActivity == null)
                return;
            mRegisterWritingActivity.ForRepositories(orgId);
        }

        private void RegisterWritingActivityForRepository(uint orgId, RepId repId)
        {
            if (mRegisterWritingActivity == null)
                return;
            mRegisterWritingActivity.For(orgId, repId);
        }

        readonly StorageFiles mStorageFiles;
        /// <summary>
        /// Supplies the explicit-transaction check, the transaction files written instead of
        /// storage files, and the store for transacted ACLs.
        /// </summary>
        readonly ExplicitTransactions mTransactions;
        readonly ISequences mSequences;
        readonly SeidCache mSeidCache;
        readonly SeidActivator mSeidActivator;
        readonly AclCache mAclCache;
        readonly AclIdCache mAclIdCache;
        readonly ILockPerOrganization mSeidCreationLock;
        readonly RegisterWritingActivity mRegisterWritingActivity;
    }
}
