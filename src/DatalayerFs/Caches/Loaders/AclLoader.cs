/*
 * Builds in-memory ACL caches, keyed by ACL id, from the storage files of an organization's
 * repositories area or of one repository. Both loader classes end in the static AclLoader fill
 * methods. Each fill first groups entry rows and inheritance rows by ACL id, then reads the ACL
 * rows and builds one Acl per row from those groups. AclInitializationLoader fills on demand.
 * AclUpdateLoader refills only on its first call or when the shared reset control file asks for a
 * reset, and then records the local reset time.
 */
using System.Collections.Generic;
using Codice.CM.Common;
using DatalayerFs.Serializers;

using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs.Caches.Loaders
{
    /// <summary>
    /// Adapter that lets the repositories-level and the repository-level initialization loaders
    /// fill ACLs through the same storage files and SEID cache.
    /// </summary>
    internal class AclInitializationLoader :
        RepositoriesCacheInitializationLoader<int, Acl>.IUpdateCache,
        RepositoryCacheInitializationLoader<int, Acl>.IUpdateCache
    {
        internal AclInitializationLoader(
            StorageFiles storageFiles, SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        /// <summary>
        /// Repositories-level fill: there is no repository id, and every ACL gets a server-level
        /// creator object.
        /// </summary>
        void RepositoriesCacheInitializationLoader<int, Acl>.IUpdateCache.Update(
            uint orgId, Dictionary<int, Acl> cache)
        {
            AclLoader.FillRepositoriesAclCache(
                orgId, mStorageFiles, mSeidCache, cache);
        }

        void RepositoryCacheInitializationLoader<int, Acl>.IUpdateCache.Update(
            uint orgId, RepId repId, Dictionary<int, Acl> cache)
        {
            AclLoader.FillRepositoryAclCache(
                orgId, repId, mStorageFiles, mSeidCache, cache);
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
    }

    /// <summary>
    /// Refresh loader for a ThreadSafeCache of ACLs; one instance serves either the repositories
    /// area or a single repository, chosen by the factory used.
    /// </summary>
    internal class AclUpdateLoader : ThreadSafeCache<int, Acl>.ILoader
    {
        AclUpdateLoader(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            MultiInstanceResetControlFile resetControlFile)
        {
            mOrgId = orgId;
            mRepId = repId;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mResetControlFile = resetControlFile;
        }

        /// <summary>
        /// RepId.Invalid marks the repositories-level variant; UpdateCache checks for exactly this
        /// value to pick the fill method.
        /// </summary>
        internal static AclUpdateLoader BuildForRepositories(
            uint orgId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            MultiInstanceResetControlFile resetControlFile)
        {
            return new AclUpdateLoader(
                orgId,
                RepId.Invalid,
                storageFiles,
                seidCache,
                resetControlFile);
        }

        internal static AclUpdateLoader BuildForRepository(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            MultiInstanceResetControlFile resetControlFile)
        {
            return new AclUpdateLoader(
                orgId, repId, storageFiles, seidCache,
                resetControlFile);
        }

        /// <summary>
        /// Returns false with no work only when an earlier fill succeeded and the control file
        /// reports no reset. The first call always fills. The fill methods only assign by ACL id,
        /// so ids no longer present in the files are not removed here.
        /// </summary>
        bool ThreadSafeCache<int, Acl>.ILoader.UpdateContentIfNeeded(
            Dictionary<int, Acl> cache)
        {
            if (mbIsInitialized && !mResetControlFile.IsResetNeeded())
                return false;

            UpdateCache(
                mOrgId, mRepId, mStorageFiles, mSeidCache, cache);
            // The flag and the local reset time are set only after UpdateCache returns, so a fill
            // that throws is tried again on the next call.
            mbIsInitialized = true;
            mResetControlFile.UpdateLocalResetTime();
            return true;
        }

        static void UpdateCache(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            Dictionary<int, Acl> aclCache)
        {
            if (repId.Equals(RepId.Invalid))
            {
                AclLoader.FillRepositoriesAclCache(
                    orgId, storageFiles, seidCache, aclCache);
                return;
            }

            AclLoader.FillRepositoryAclCache(
                orgId, repId, storageFiles, seidCache, aclCache);
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        readonly uint mOrgId;
        readonly RepId mRepId;
        /// <summary>
        /// Not readonly: UpdateContentIfNeeded sets it to true after the first successful fill.
        /// </summary>
        bool mbIsInitialized;
        readonly MultiInstanceResetControlFile mResetControlFile;
    }

    internal static class AclLoader
    {
        internal static void FillRepositoriesAclCache(
            uint orgId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            Dictionary<int, Acl> aclCache)
        {
            // Entries and inheritance links are grouped by ACL id before the ACL rows are read, so
            // each ACL can be built with one dictionary lookup per kind.
            Dictionary<int, List<AclEntry>> aclEntriesByAclId =
                LoadAclEntriesByAclId(
                    storageFiles.GetRepositoriesAclEntryFile(
                        orgId), seidCache.GetRepositoriesCache(orgId));

            Dictionary<int, List<AclInheritanceEntry>> aclInheritanceEntriesByAclId =
                LoadAclInheritanceEntriesByAclId(
                    storageFiles.GetRepositoriesAclInheritanceEntryFile(orgId));

            List<AclRow> aclRows = AclReader.Read(
                null,
                storageFiles.GetRepositoriesAclFile(orgId));
            // Called with the number of ACL rows before the loop adds them to aclCache.
            ResizeDictionary.EnsureCapacityForAdding(
                aclRows.Count, aclCache);

            foreach (AclRow aclRow in aclRows)
            {
                // Each repositories-level ACL gets its own new SOTRepositoryServer instance as
                // creator.
                Acl acl = BuildAcl(
                    aclRow.Id,
                    new SOTRepositoryServer(),
                    aclInheritanceEntriesByAclId,
                    aclEntriesByAclId);

                // Indexer assignment, so an id already in the cache, or repeated in the file, ends
                // up with the last built Acl.
                aclCache[aclRow.Id] = acl;
            }
        }

        internal static void FillRepositoryAclCache(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            Dictionary<int, Acl> aclCache)
        {
            // The entry file comes from a Try getter and may be null; LoadAclEntriesByAclId then
            // returns an empty map and every ACL gets no entries.
            Dictionary<int, List<AclEntry>> aclEntriesByAclId =
                LoadAclEntriesByAclId(
                    storageFiles.TryGetRepositoryAclEntryFile(
                        orgId, repId), seidCache.GetRepositoryCache(
                            orgId, repId));

            Dictionary<int, List<AclInheritanceEntry>> aclInheritanceEntriesByAclId =
                LoadAclInheritanceEntriesByAclId(
                    storageFiles.GetRepositoryAclInheritanceEntryFile(
                        orgId, repId));

            List<AclRow> aclRows = AclReader.Read(
                null,
                storageFiles.GetRepositoryAclFile(orgId, repId));
            ResizeDictionary.EnsureCapacityForAdding(
                aclRows.Count, aclCache);

            foreach (AclRow aclRow in aclRows)
            {
                Acl acl = BuildAcl(
                    aclRow.Id,
                    BuildRepositoryCreatorObject(repId, aclRow.CreatorId),
                    aclInheritanceEntriesByAclId,
                    aclEntriesByAclId);

                aclCache[aclRow.Id] = acl;
            }
        }

        static Dictionary<int, List<AclEntry>> LoadAclEntriesByAclId(
            IMemoryMappedStorageFile file,
            ThreadSafeBidirectionalCache<int, SEID> seidCache)
        {
            // A missing file yields an empty map, which BuildAcl treats as "no entries" for every
            // ACL.
            if (file == null)
                return new Dictionary<int, List<AclEntry>>(0);

            List<AclEntryRow> rows =
                AclEntryReader.Read(null,
                    file);

            // Initial capacity is a quarter of the row count, for example 100 rows start at 25.
            // ResizeIfFull is called only before a new ACL id is added.
            var result = new Dictionary<int, List<AclEntry>>(
                rows.Count / 4);

            for (int i = 0; i < rows.Count; i++)
            {
                AclEntryRow entry = rows[i];
                AclEntry aclEntry = BuildAclEntry(ref entry, seidCache);

                List<AclEntry> entries = null;
                // Rows keep their file order within each ACL's list; a new list is created the
                // first time an ACL id appears.
                if (!result.TryGetValue(entry.AclId, out entries))
                {
                    ResizeDictionary.ResizeIfFull(result);

                    entries = new List<AclEntry>();
                    result.Add(entry.AclId, entries);
                }

                entries.Add(aclEntry);
            }

            return result;
        }

        static Dictionary<int, List<AclInheritanceEntry>> LoadAclInheritanceEntriesByAclId(
            IMemoryMappedStorageFile file)
        {
            List<AclInheritanceEntryRow> rows =
                AclInheritanceEntryReader.Read(null,
                    file);

            // Capacity is the full row count, unlike the entry loader, and this loader has no
            // null-file branch.
            var result = new Dictionary<int, List<AclInheritanceEntry>>(
                rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                AclInheritanceEntryRow entry = rows[i];
                AclInheritanceEntry aclEntry = BuildAclInheritanceEntry(ref entry);

                List<AclInheritanceEntry> entries = null;
                if (!result.TryGetValue(entry.AclId, out entries))
                {
                    entries = new List<AclInheritanceEntry>();
                    result.Add(entry.AclId, entries);
                }

                entries.Add(aclEntry);
            }

            return result;
        }

        static Acl BuildAcl(
            int aclId, SOT creatorObject,
            Dictionary<int, List<AclInheritanceEntry>> inheritanceEntriesByAclId,
            Dictionary<int, List<AclEntry>> entriesByAclId)
        {
            var result = new Acl();

            result.AclId = aclId;
            result.CreatorObject = creatorObject;

            // ACL ids with no grouped rows get empty arrays, so Entries and Inheritance on a built
            // Acl are never null.
            if (!entriesByAclId.TryGetValue(aclId, out List<AclEntry> aclEntries))
                aclEntries = new List<AclEntry>(0);

            // ToArray copies the list; the Acl holds an array, not the shared grouping list.
            result.Entries = aclEntries.ToArray();

            if (!inheritanceEntriesByAclId.
                TryGetValue(aclId, out List<AclInheritanceEntry> inheritanceEntries))
                inheritanceEntries = new List<AclInheritanceEntry>(0);

            result.Inheritance = inheritanceEntries.ToArray();

            return result;
        }

        static AclEntry BuildAclEntry(
            ref AclEntryRow aclEntry,
            ThreadSafeBidirectionalCache<int, SEID> seidCache)
        {
            var result = new AclEntry();

            result.Perm.Granted = (Permissions)aclEntry.Granted;
            result.Perm.Denied = (Permissions)aclEntry.Denied;
            result.Perm.OverrideGranted = (Permissions)aclEntry.OverrideGranted;
            result.Perm.OverrideDenied = (Permissions)aclEntry.OverrideDenied;

            // The lookup's boolean result is ignored. When the SEID id is not in the cache, Seid
            // keeps whatever TryGetDirect writes on a miss.
            seidCache.TryGetDirect(aclEntry.SeidId, out result.Seid);
            return result;
        }

        static AclInheritanceEntry BuildAclInheritanceEntry(
            ref AclInheritanceEntryRow aclInheritanceEntry)
        {
            var result = new AclInheritanceEntry();
            // The row's AclId is only the grouping key. The built entry stores InheritedId, the
            // ACL this one inherits from.
            result.AclId = aclInheritanceEntry.InheritedId;
            return result;
        }

        static SOT BuildRepositoryCreatorObject(RepId repId, int objId)
        {
            if (objId < 0)
                return new SOTRepository(repId);

            return new SOTRepObject(repId, objId);
        }
    }
}
