/*
 * Resolves the owner of the repository server, of one repository, or of one object inside a
 * repository, and turns the stored numeric owner id into a SEID through SeidCache. Object lookups
 * check a fixed, ordered list of per-repository files, reading each with the row size at the same
 * index in StructSizes. Null entries in that list are skipped. If none of those files holds the
 * object, the lookup falls back to secured paths and then to links. OwnerStore relies on the same
 * file list, size table and changeset index, so the three must stay in step.
 */
using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class OwnerQuery : IOwnerQuery
    {
        /// <summary>
        /// The order of this array is shared: StructSizes[i] is the row size for entry i, and
        /// CHANGESETS_OWNER_OBJECT_FILE_INDEX (4) points at the changesets file. Any change here
        /// must be matched in both.
        /// </summary>
        internal static IMemoryMappedStorageFile[] TryGetOwnerObjectFiles(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return new IMemoryMappedStorageFile[]
            {
                storageFiles.GetRepositoryBranchesFile(orgId, repId),
                storageFiles.TryGetRepositoryLabelsFile(orgId, repId),
                storageFiles.TryGetRepositoryAttributeRealizationsFile(orgId, repId),
                storageFiles.TryGetRepositoryAttributesFile(orgId, repId),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId),
                storageFiles.GetRepositoryItemsFile(orgId, repId),
                storageFiles.TryGetRepositoryLinkRealizationsFile(orgId, repId),
                storageFiles.TryGetRepositorySecuredItemsFile(orgId, repId)
            };
        }

        /// <summary>
        /// Returns true as soon as any one file yields at least one row matching
        /// FindByAclObjectWithoutOwner. Files are checked in array order and null entries are
        /// skipped.
        /// </summary>
        internal static bool ExistObjectsWithoutOwner(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            FindByAclObjectWithoutOwner findCondition = new FindByAclObjectWithoutOwner();

            IMemoryMappedStorageFile[] ownerFiles = TryGetOwnerObjectFiles(
                orgId, repId, storageFiles);

            for (int i = 0; i < ownerFiles.Length; i++)
            {
                if (ownerFiles[i] == null)
                    continue;

                var rows = AclObjectReader.Read(findCondition,
                    StructSizes[i], ownerFiles[i]);

                if (rows.Count != 0)
                    return true;
            }

            return false;
        }

        internal OwnerQuery(StorageFiles storageFiles, SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        SEID IOwnerQuery.GetRepositoryServerOwner(uint orgId)
        {
            InfoData info = InfoFileSerializer.Read(mStorageFiles.GetRepositoriesInfoFile(orgId));
            return mSeidCache.GetRepositoriesSeid(orgId, info.OwnerId);
        }

        SEID IOwnerQuery.GetRepositoryOwner(uint orgId, RepId repId)
        {
            RepositoryRow repositoryRow = RepositoryReader.ReadFirst(new FindByRepositoryIdAndState(
                    repId.Id, repId.DeprecatedModuleId, RepositoryState.Available),
                mStorageFiles.GetRepositoriesFile(orgId));

            // Null when no repository with this id is in the Available state.
            return RepositoryRow.IsEmpty(ref repositoryRow) ?
                null : mSeidCache.GetRepositoriesSeid(orgId, repositoryRow.OwnerId);
        }

        SEID IOwnerQuery.GetRepObjectOwner(uint orgId, RepId repId, long objId)
        {
            int ownerId = GetRepObjectOwnerId(orgId, repId, (int)objId);
            return mSeidCache.GetRepositorySeid(orgId, repId, ownerId);
        }

        /// <summary>
        /// Search order is the ACL object files in array order, then secured paths, then links, and
        /// the first non-empty row wins. Returns -1 when the id is found in none of them, and
        /// GetRepObjectOwner passes that -1 to the SEID cache unchanged.
        /// </summary>
        int GetRepObjectOwnerId(uint orgId, RepId repId, int objId)
        {
            FindByAclObjectId findCondition = new FindByAclObjectId(objId);

            IMemoryMappedStorageFile[] ownerFiles = TryGetOwnerObjectFiles(
                orgId, repId, mStorageFiles);

            for (int i = 0; i < ownerFiles.Length; i++)
            {
                if (ownerFiles[i] == null)
                    continue;

                AclObjectRow aclObjectRow = AclObjectReader.ReadFirst(
                    findCondition, StructSizes[i], ownerFiles[i]);

                if (!AclObjectRow.IsEmpty(ref aclObjectRow))
                    return aclObjectRow.OwnerId;
            }

            SecuredPathRow securedPath = SecuredPathReader.ReadFirst(new FindBySecuredPathId(objId),
                mStorageFiles.GetRepositorySecuredPathsFile(orgId, repId));
            if (!SecuredPathRow.IsEmpty(ref securedPath))
                return securedPath.OwnerId;

            LinkRow linkRow = LinkReader.ReadFirst(new FindByLinkId(objId),
                mStorageFiles.GetRepositoryLinksFile(orgId, repId));
            if (!LinkRow.IsEmpty(ref linkRow))
                return linkRow.OwnerId;

            return -1;
        }

        /// <summary>
        /// These are row sizes paired by index with TryGetOwnerObjectFiles, with one value per file
        /// and eight in all. They are passed to the ACL object reader here and to OwnerStore's
        /// offset lookup as the row size of that file.
        /// </summary>
        internal static readonly int[] StructSizes = new[]
        {
            52,
            48,
            52,
            44,
            53,
            33,
            44,
            32,
        };

        /// <summary>
        /// This is the index of the changesets file in TryGetOwnerObjectFiles. OwnerStore checks it
        /// to know when an owner change must also reach the cached revisions of that changeset.
        /// </summary>
        internal const int CHANGESETS_OWNER_OBJECT_FILE_INDEX = 4;

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
    }
}
