/*
 * Writes owners: each setter first turns the SEID into a numeric owner id through SeidStore,
 * creating the id if it is new. It then stores that id in the repositories info file, in the
 * Available repository row, or in the object's row. Object updates walk OwnerQuery's ordered file
 * list and stop at the first file that holds the id. A changeset also pushes the new owner into
 * the tree cache's revisions, and an id found in no file falls back to the secured paths file.
 * Every setter returns the owner id it resolved.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class OwnerStore : IOwnerStore
    {
        internal OwnerStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            TreeCache treeCache,
            ILockPerOrganization seidCreationLock)
        {
            mStorageFiles = storageFiles;
            mSeidStore = new SeidStore(sequences, storageFiles, seidCache, seidActivator, seidCreationLock);
            mSeidCache = seidCache;
            mTreeCache = treeCache;
        }

        /// <summary>
        /// The id is written into the repositories info file. This is the same file that
        /// GetRepositoryServerOwner reads back.
        /// </summary>
        long IOwnerStore.SetRepositoryServerOwner(uint orgId, SEID owner)
        {
            int ownerId = mSeidStore.GetOrCreateRepositoriesSeid(orgId, owner,
                UserCreationControl.Active.DontForce);

            InfoFileSerializer.UpdateOwner(ownerId,
                mStorageFiles.GetRepositoriesInfoFile(orgId));

            return ownerId;
        }

        long IOwnerStore.SetRepositoryOwner(uint orgId, RepId repId, SEID owner)
        {
            int ownerId = mSeidStore.GetOrCreateRepositoriesSeid(orgId, owner,
                UserCreationControl.Active.DontForce);

            // Only the repository row in the Available state is targeted. The resolved id is
            // returned whether or not such a row exists.
            RepositoryWriter.UpdateOwner(new FindByRepositoryIdAndState(
                    repId.Id, repId.DeprecatedModuleId, RepositoryState.Available),
                ownerId, mStorageFiles.GetRepositoriesFile(orgId));

            return ownerId;
        }

        long IOwnerStore.SetRepObjectOwner(uint orgId, RepId repId, long objId, SEID owner)
        {
            int ownerId = mSeidStore.GetOrCreateSeid(orgId, repId, owner,
                UserCreationControl.Active.DontForce);

            IMemoryMappedStorageFile[] ownerFiles = OwnerQuery.TryGetOwnerObjectFiles(
                orgId, repId, mStorageFiles);

            // The first file where the object's offset is found gets the new owner and ends the
            // search. Null files and files where the offset lookup gives -1 are passed over.
            for (int i = 0; i < ownerFiles.Length; i++)
            {
                IMemoryMappedStorageFile file = ownerFiles[i];
                if (file == null || !TryUpdateOwnerId(objId, ownerId, OwnerQuery.StructSizes[i], file))
                    continue;

                // For a changeset, the owner is also copied onto the tree cache's revisions of
                // that changeset.
                if (i == OwnerQuery.CHANGESETS_OWNER_OBJECT_FILE_INDEX)
                    UpdateChangesetRevisionsOwner(orgId, repId, (int)objId, ownerId, file);

                return ownerId;
            }

            // Reached only when no ACL object file held the id. If the secured path file has no
            // such row either, nothing is written, but ownerId is still returned.
            TryUpdateSecuredPathOwner(orgId, repId, (int)objId, ownerId);

            return ownerId;
        }

        /// <summary>
        /// Does nothing when the tree cache has no repository cache to update. Otherwise it maps
        /// the changeset object id to its ChangesetId and reads every revision row of that
        /// changeset. Each cached revision's owner is then set to the SEID looked up from ownerId.
        /// </summary>
        void UpdateChangesetRevisionsOwner(
            uint orgId, RepId repId, int objId, int ownerId, IMemoryMappedStorageFile csetStorageFile)
        {
            RepositoryTreeCache treeCache;
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(orgId, repId, out treeCache))
                return;

            SEID ownerSeid = mSeidCache.GetRepositorySeid(orgId, repId, ownerId);

            ChangesetRow csetRow = ChangesetReader.ReadFirst(
                new FindByChangesetObjectId(objId), csetStorageFile);

            var revistionRows = RevisionReader.Read(
                new FindByRevisionChangesetId(csetRow.ChangesetId),
                mStorageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            foreach (RevisionRow revisionRow in revistionRows)
                treeCache.UpdateRevisionOwner(revisionRow.Id, ownerSeid);
        }

        void TryUpdateSecuredPathOwner(uint orgId, RepId repId, int objId, int ownerId)
        {
            LockedStorageFile file = mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId);

            SecuredPathRow row = SecuredPathReader.ReadFirst(
                new FindBySecuredPathId(objId), file);

            if (SecuredPathRow.IsEmpty(ref row))
                return;

            row.OwnerId = ownerId;

            SecuredPathWriter.Update(ref row, file);
        }

        /// <summary>
        /// Looks up the row's byte offset for objId using structSize as that file's row size. An
        /// offset of -1 means the object is absent from this file and is reported as false, so the
        /// caller tries the next file.
        /// </summary>
        static bool TryUpdateOwnerId(long objId, int ownerId, int structSize, IMemoryMappedStorageFile file)
        {
            long offset = AclObjectReader.ReadOffset((int)objId, structSize, file);
            if (offset == -1)
                return false;

            AclObjectWriter.UpdateObjectOwner(offset, ownerId, file);
            return true;
        }

        readonly StorageFiles mStorageFiles;

        readonly SeidStore mSeidStore;
        readonly SeidCache mSeidCache;
        readonly TreeCache mTreeCache;
    }
}
