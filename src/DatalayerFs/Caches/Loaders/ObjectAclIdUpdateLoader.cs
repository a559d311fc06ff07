/*
 * Builds maps from object id to ACL id, and rebuilds them when a multi-instance reset control file
 * reports a reset. ObjectAclIdUpdateLoader fills its cache on the first call, and after that only
 * when IsResetNeeded returns true; it then records the local reset time. RepId.Invalid selects the
 * organization-wide cache, which is filled from the repositories triggers and ACL files. Any other
 * RepId fills one repository's cache from its ACL file, its ACL object files and its secured paths
 * file. ObjectAclIdLoader holds the filling logic, which is shared with the initialization loader.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    internal class ObjectAclIdUpdateLoader : ThreadSafeCache<int, int>.ILoader
    {
        /// <summary>
        /// Passes RepId.Invalid, which UpdateCache uses to choose FillRepositoriesCache.
        /// </summary>
        internal static ObjectAclIdUpdateLoader BuildForRepositories(
            uint orgId,
            StorageFiles storageFiles,
            MultiInstanceResetControlFile resetControlFile)
        {
            return new ObjectAclIdUpdateLoader(orgId, RepId.Invalid, storageFiles, resetControlFile);
        }

        internal static ObjectAclIdUpdateLoader BuildForRepository(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            MultiInstanceResetControlFile resetControlFile)
        {
            return new ObjectAclIdUpdateLoader(orgId, repId, storageFiles, resetControlFile);
        }

        bool ThreadSafeCache<int, int>.ILoader.UpdateContentIfNeeded(
            Dictionary<int, int> cache)
        {
            // After the first fill, a reload happens only when the reset control file asks for
            // one.
            if (mbIsInitialized && !mResetControlFile.IsResetNeeded())
                return false;

            UpdateCache(mOrgId, mRepId, mStorageFiles, cache);

            // The flag and the local reset time are set only after a fill completes, so a call
            // that throws is retried on the next call.
            mbIsInitialized = true;
            mResetControlFile.UpdateLocalResetTime();

            return true;
        }

        static void UpdateCache(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            Dictionary<int, int> aclCache)
        {
            // RepId.Invalid selects the organization-wide fill, so every loader built by
            // BuildForRepositories takes this branch.
            if (repId.Equals(RepId.Invalid))
            {
                ObjectAclIdLoader.FillRepositoriesCache(
                    orgId, storageFiles, aclCache);
                return;
            }

            ObjectAclIdLoader.FillRepositoryCache(
                orgId, repId, storageFiles, aclCache);
        }

        ObjectAclIdUpdateLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            MultiInstanceResetControlFile resetControlFile)
        {
            mOrgId = orgId;
            mRepId = repId;
            mStorageFiles = storageFiles;
            mResetControlFile = resetControlFile;
        }

        /// <summary>
        /// False until the first fill, which forces the first call to load whatever the reset
        /// control file reports.
        /// </summary>
        bool mbIsInitialized = false;

        readonly StorageFiles mStorageFiles;
        readonly uint mOrgId;
        readonly RepId mRepId;
        readonly MultiInstanceResetControlFile mResetControlFile;
    }

    internal static class ObjectAclIdLoader
    {
        internal static void FillRepositoriesCache(
            uint orgId,
            StorageFiles storageFiles,
            Dictionary<int, int> cache)
        {
            List<TriggerRow> allRepositoryTriggerRows =
                TriggerReader.ReadAll(storageFiles.GetRepositoriesTriggersFile(orgId));

            // The first ACL row that matches FindByAclCreatorId(-1) supplies the id stored under
            // REPOSITORY_ID.
            AclRow repositoriesAclRow = AclReader.ReadFirst(
                new FindByAclCreatorId(-1),
                storageFiles.GetRepositoriesAclFile(orgId));

            // Room is reserved for every trigger row plus the single REPOSITORY_ID entry.
            ResizeDictionary.EnsureCapacityForAdding(
                allRepositoryTriggerRows.Count + 1, cache);

            cache[REPOSITORY_ID] = repositoriesAclRow.Id;

            foreach (TriggerRow row in allRepositoryTriggerRows)
            {
                // Each trigger row maps its Id to its AclId, and a repeated Id keeps the last
                // row's value.
                cache[row.Id] = row.AclId;
            }
        }

        internal static void FillRepositoryCache(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            Dictionary<int, int> cache)
        {
            // The first ACL row that matches FindByAclCreatorId(-1) in the repository's ACL file
            // supplies the id stored under REP_SERVER_ID.
            AclRow repositoryAclRow = AclReader.ReadFirst(
                new FindByAclCreatorId(-1),
                storageFiles.GetRepositoryAclFile(orgId, repId));

            // Makes room for the single REP_SERVER_ID entry added next.
            ResizeDictionary.ResizeIfFull(cache);

            cache[REP_SERVER_ID] = repositoryAclRow.Id;

            // Slots in this array can be null and are skipped; slot i is decoded with
            // StructSizes[i], so the files and the size table must stay in the same order.
            IMemoryMappedStorageFile[] files =
                RepositoryAclObjects.TryGetFiles(orgId, repId, storageFiles);

            for (int i = 0; i < files.Length; i++)
            {
                IMemoryMappedStorageFile file = files[i];

                if (file == null)
                    continue;

                AddAclIdForObjects(
                    AclObjectReader.Read(
                        null,
                        RepositoryAclObjects.StructSizes[i],
                        file),
                    cache);
            }

            // Secured paths are added last, so an id that also appears among the ACL objects ends
            // up with the secured path's AclId.
            AddAclIdForSecuredPath(
                SecuredPathReader.ReadAll(
                    storageFiles.TryGetRepositorySecuredPathsFile(orgId, repId)),
                cache);
        }

        static void AddAclIdForObjects(
            List<AclObjectRow> aclObjects,
            Dictionary<int, int> cache)
        {
            ResizeDictionary.ResizeIfNeededForAdding(
                aclObjects.Count, cache);

            foreach (AclObjectRow row in aclObjects)
            {
                cache[row.Id] = row.AclId;
            }
        }

        static void AddAclIdForSecuredPath(
            List<SecuredPathRow> securedPaths,
            Dictionary<int, int> cache)
        {
            ResizeDictionary.EnsureCapacityForAddingPlusFreeSpace(
                securedPaths.Count, cache);

            foreach (SecuredPathRow row in securedPaths)
            {
                cache[row.Id] = row.AclId;
            }
        }

        /// <summary>
        /// Each cache uses only one of these keys: REP_SERVER_ID in a repository cache and
        /// REPOSITORY_ID in the organization-wide cache.
        /// </summary>
        internal const int REP_SERVER_ID = -2;
        internal const int REPOSITORY_ID = -2;
    }
}
