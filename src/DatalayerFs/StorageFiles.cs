/*
 * Hands out cached handles to the on-disk files of the Jet storage. For each kind of file, whether
 * it takes no id, an organization id or also a repository id, it asks StorageFilePaths for the
 * full path and passes that path to one of two caches, together with the file's serializer type
 * and, where given, its maximum row size and upgrade list. Files opened with a maximum row size go
 * through the memory-mapped cache and come back as IMemoryMappedStorageFile; the others go through
 * the locked cache and come back as LockedStorageFile. Each Get/TryGet pair for a file passes the
 * same serializer arguments. The class also keeps a per-repository record of the highest blob data
 * file number, checks the configured blob data file size against the value stored with existing
 * storage, and refuses work when the disk is nearly full.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;
using DatalayerFs.Upgrades;
using DatalayerFs.Serializers;
using DatalayerFs.DiskFreeSpace;

namespace DatalayerFs
{
    /// <summary>
    /// Holds no open file itself: the two caches built in the constructor own the handles. Two
    /// StorageFiles instances, even over the same paths, therefore keep separate caches and
    /// separate blob file counters.
    /// </summary>
    public class StorageFiles
    {
        /// <summary>
        /// The same StorageFilePaths instance answers every path lookup below. To point at another
        /// base folder, build a new instance with BuildForBasePath rather than changing this one.
        /// </summary>
        public StorageFilePaths Paths { get { return mFilePaths; } }
        /// <summary>
        /// The configured maximum size of one blob data file. ValidateBlobDataSize writes this
        /// value to info.dat on new storage and compares it with info.dat on existing storage.
        /// </summary>
        internal long BlobDataFileSize { get { return mBlobDataFileMaxSize; } }
        internal bool UseOrganizations { get; }
        /// <summary>
        /// True only when the mode given to the constructor is JetMode.HighPerformance; any other
        /// JetMode value yields false.
        /// </summary>
        public bool IsHighPerformanceModeEnabled { get { return mJetMode == JetMode.HighPerformance; } }

        internal JetMode Mode { get { return mJetMode; } }

        /// <summary>
        /// Opens no file and touches no disk. ValidateBlobDataSize and EnsureMinDiskFreeSpace are
        /// not called from here, so a caller that needs those checks must run them itself.
        /// </summary>
        public StorageFiles(
            StorageFilePaths filePaths,
            long blobDataFileMaxSize,
            JetMode jetMode,
            Codice.CM.Server.ShareFolder shareFolder,
            bool bUseOrganizations,
            Codice.CM.Server.IActiveAlertTopic metadataAlertTopic)
        {
            mFilePaths = filePaths;
            mBlobDataFileMaxSize = blobDataFileMaxSize;
            mJetMode = jetMode;

            // Both caches get the same mode, share folder and alert topic, so memory-mapped and
            // locked files of one instance are opened under the same settings.
            mMemoryFilesCache = new MemoryMappedStorageFilesCache(jetMode, shareFolder, metadataAlertTopic);
            mLockedFilesCache = new LockedStorageFilesCache(jetMode, shareFolder, metadataAlertTopic);

            UseOrganizations = bUseOrganizations;
            // The share folder and alert topic are stored only so BuildForBasePath can hand them
            // to a new instance; within this class nothing else reads them.
            mShareFolder = shareFolder;
            mMetadataAlertTopic = metadataAlertTopic;
        }

        /// <summary>
        /// The same settings over another base folder, where the cleaner writes its copies.
        /// </summary>
        internal StorageFiles BuildForBasePath(string basePath)
        {
            // The new instance builds its own two caches and starts with an empty last-blob-file
            // record. Files it opens are not reached by this instance's Close methods, and this
            // instance's cached blob numbers do not carry over.
            return new StorageFiles(mFilePaths.WithBasePath(basePath), mBlobDataFileMaxSize,
                mJetMode, mShareFolder, UseOrganizations, mMetadataAlertTopic);
        }

        internal bool ExistsRepositoryStorage(uint orgId, RepId repId)
        {
            // Only the repository's base metadata directory is checked. A directory that exists
            // but holds none of the repository files still gives true, and a missing one gives
            // false rather than an exception.
            return Directory.Exists(mFilePaths.GetRepositoryBaseMetadataPath(orgId, repId));
        }

        internal bool ExistsDeletedRepositoryStorage(uint orgId, RepId repId)
        {
            // Same check as ExistsRepositoryStorage, against the path StorageFilePaths builds for
            // a deleted repository.
            return Directory.Exists(mFilePaths.GetDeletedRepositoryBaseMetadataPath(orgId, repId));
        }

        public void CloseAllFiles()
        {
            // Environment.TickCount is a signed millisecond counter that wraps. The subtraction
            // below still gives the right elapsed time across a wrap, provided the close takes
            // less than about 24.9 days.
            int start = System.Environment.TickCount;
            // Delegates to the memory-mapped cache alone; handles held in the locked cache are
            // left as they are.
            mMemoryFilesCache.CloseAllFiles();
            mLog.DebugFormat("Jet closed all files in {0} ms", System.Environment.TickCount - start);
        }

        public void CloseAllOrganizationFiles(uint orgId)
        {
            // Timed the same way as CloseAllFiles, and the message also records the organization
            // id.
            int start = System.Environment.TickCount;
            // Only memory-mapped files belonging to this organization are closed; other
            // organizations' files and all locked files stay open.
            mMemoryFilesCache.CloseAllOrganizationFiles(orgId);
            mLog.DebugFormat("Jet closed all files of organization {0} in {1} ms",
                orgId, System.Environment.TickCount - start);
        }

        public void CloseFile(string fullPath)
        {
            // Delegates to the memory-mapped cache alone, so a LockedStorageFile obtained from
            // this class is not closed through this call.
            mMemoryFilesCache.CloseFile(fullPath);
        }

        public void CloseAllFilesInDirectory(string directoryPath)
        {
            // Closes whatever the memory-mapped cache has open under the given directory; locked
            // files there are not reached.
            mMemoryFilesCache.CloseAllFilesInDirectory(directoryPath);
        }

        public LockedStorageFile GetBackupScheduleFile(string fullPath)
        {
            // Unlike the other accessors, the path comes from the caller and is not built by
            // StorageFilePaths, and 0 goes in the serializer type position. The base directory
            // argument is still the storage base folder, even when fullPath lies elsewhere.
            return mLockedFilesCache.Get(fullPath, 0, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoriesFile(uint orgId)
        {
            // Opened with its upgrade list, so the cache receives UpgradeRepositoriesFile.Upgrades
            // whenever the organization's repositories file is opened through this accessor.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoriesFile(orgId),
                RepositoriesFileSerializer.kFileSerializerType,
                RepositoriesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeRepositoriesFile.Upgrades);
        }

        public LockedStorageFile GetRepositoryNamesFile(uint orgId)
        {
            // The path is computed once and reused for both the TryGet and the Get below, so both
            // attempts target the same file.
            string path = mFilePaths.GetRepositoryNamesFile(orgId);
            LockedStorageFile result = mLockedFilesCache.TryGet(path,
                RepositoryNamesFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());

            // A null from TryGet on the locked cache is the only case that reaches the steps
            // below. Any non-null handle is returned without touching the repositories file.
            if (result != null)
                return result;

            // The returned handle is discarded. The call is made for its effect on the
            // memory-mapped cache, which opens the repositories file with its upgrades before the
            // names file is requested through Get.
            GetRepositoriesFile(orgId);

            // The same path and serializer type as the TryGet above, now through Get, which
            // returns a handle instead of null.
            return mLockedFilesCache.Get(path,
                RepositoryNamesFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoriesBackupFile(uint orgId, string operationId)
        {
            // Keyed by operationId, so each operation gets its own backup copy. It is opened with
            // the same serializer, row size and upgrade list as the live repositories file, so a
            // backup is read under the same rules.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoriesBackupFile(orgId, operationId),
                RepositoriesFileSerializer.kFileSerializerType,
                RepositoriesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeRepositoriesFile.Upgrades);
        }

        public LockedStorageFile TryGetRepositoriesTriggersFile(uint orgId)
        {
            // Both the TryGet here and the Get below pass
            // UpgradeRepositoriesTriggersFile.Upgrades, so the triggers file is opened with its
            // upgrades whichever accessor is used.
            return mLockedFilesCache.TryGet(mFilePaths.GetRepositoriesTriggersFile(orgId),
                RepositoriesTriggersFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory(),
                UpgradeRepositoriesTriggersFile.Upgrades);
        }

        public LockedStorageFile GetRepositoriesTriggersFile(uint orgId)
        {
            // The locked-cache Get overload with an upgrade list also takes the boolean argument;
            // false is passed here, as in the other locked accessors that carry upgrades.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoriesTriggersFile(orgId),
                RepositoriesTriggersFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory(),
                false,
                UpgradeRepositoriesTriggersFile.Upgrades);
        }

        public IMemoryMappedStorageFile GetServerSubscriptionsFile(uint orgId)
        {
            // Takes only the organization id, so there is one server subscriptions file per
            // organization. The repository-level variants below use the same serializer type and
            // row size.
            return mMemoryFilesCache.Get(mFilePaths.GetServerSubscriptionsFile(orgId),
                SubscriptionFileSerializer.kFileSerializerType,
                SubscriptionFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// Same arguments as GetServerSubscriptionsFile, going through the cache's TryGet path
        /// instead of Get.
        /// </summary>
        public IMemoryMappedStorageFile TryGetServerSubscriptionsFile(uint orgId)
        {
            return mMemoryFilesCache.TryGet(mFilePaths.GetServerSubscriptionsFile(orgId),
                SubscriptionFileSerializer.kFileSerializerType,
                SubscriptionFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositorySubscriptionsFile(uint orgId, RepId repId)
        {
            // The repository subscriptions file is read with the same serializer type and row size
            // as the server subscriptions file; only the path differs.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositorySubscriptionsFile(orgId, repId),
                SubscriptionFileSerializer.kFileSerializerType,
                SubscriptionFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// TryGet counterpart of GetRepositorySubscriptionsFile, with identical arguments.
        /// </summary>
        public IMemoryMappedStorageFile TryGetRepositorySubscriptionsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositorySubscriptionsFile(orgId, repId),
                SubscriptionFileSerializer.kFileSerializerType,
                SubscriptionFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryObjectSubscriptionsFile(uint orgId, RepId repId)
        {
            // Uses the subscription serializer type together with
            // ObjectSubscriptionFileSerializer's row size; the TryGet variant below passes the
            // same pair.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryObjectSubscriptionsFile(orgId, repId),
                SubscriptionFileSerializer.kFileSerializerType,
                ObjectSubscriptionFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryObjectSubscriptionsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryObjectSubscriptionsFile(orgId, repId),
                SubscriptionFileSerializer.kFileSerializerType,
                ObjectSubscriptionFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoriesAclFile(uint orgId)
        {
            // One of three organization-wide ACL files (ACLs, entries, inheritance entries), each
            // with its own serializer. Per-repository versions of the same three files follow
            // further down and use the same serializers.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoriesAclFile(orgId),
                AclFileSerializer.kFileSerializerType,
                AclFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoriesAclEntryFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoriesAclEntryFile(orgId),
                AclEntryFileSerializer.kFileSerializerType,
                AclEntryFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoriesAclInheritanceEntryFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoriesAclInheritanceEntryFile(orgId),
                AclInheritanceEntryFileSerializer.kFileSerializerType,
                AclInheritanceEntryFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// A locked file with no row size and no upgrade list. The per-repository seid file further
        /// down uses the same serializer.
        /// </summary>
        public LockedStorageFile GetRepositoriesSeidFile(uint orgId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetRepositoriesSeidFile(orgId),
                SeidFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// Organization-wide information file, opened through the locked cache without an upgrade
        /// list.
        /// </summary>
        public LockedStorageFile GetRepositoriesInfoFile(uint orgId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetRepositoriesInfoFile(orgId),
                RepositoriesInfoFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoriesObjectIdFile()
        {
            // Takes no id, so the path does not depend on organization or repository. The
            // per-repository object id file further down shares the serializer type but passes
            // true as an extra argument.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoriesObjectIdFile(),
                ObjectIdFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryInfoFile(uint orgId, RepId repId)
        {
            // Per-repository info file opened through the locked cache, with no upgrade list.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryInfoFile(orgId, repId),
                RepositoryInfoFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryInternalInfoFile(uint orgId, RepId repId)
        {
            // Unlike GetRepositoryInfoFile, this file carries an upgrade list, passed through the
            // overload that also takes the boolean argument, here false.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryInternalInfoFile(orgId, repId),
                InternalInfoFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory(),
                false,
                UpgradeRepositoryInternalInfoFile.Upgrades);
        }

        public IMemoryMappedStorageFile GetRepositoryAclFile(uint orgId, RepId repId)
        {
            // Only a Get accessor exists for the repository ACL file, while the entry file below
            // has both TryGet and Get.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryAclFile(orgId, repId),
                AclFileSerializer.kFileSerializerType,
                AclFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryAclEntryFile(uint orgId, RepId repId)
        {
            // Same serializer and row size as the organization-wide ACL entry file; only the path
            // differs.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryAclEntryFile(orgId, repId),
                AclEntryFileSerializer.kFileSerializerType,
                AclEntryFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryAclEntryFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryAclEntryFile(orgId, repId),
                AclEntryFileSerializer.kFileSerializerType,
                AclEntryFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryAclInheritanceEntryFile(uint orgId, RepId repId)
        {
            // Third file of the per-repository ACL set, read with the same serializer as the
            // organization-level inheritance file.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryAclInheritanceEntryFile(orgId, repId),
                AclInheritanceEntryFileSerializer.kFileSerializerType,
                AclInheritanceEntryFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositorySeidFile(uint orgId, RepId repId)
        {
            // Same serializer type as GetRepositoriesSeidFile; the path includes the repository
            // id.
            return mLockedFilesCache.Get(mFilePaths.GetRepositorySeidFile(orgId, repId),
                SeidFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryAttributesFile(uint orgId, RepId repId)
        {
            // The attribute data here is split across four files: attributes and realizations are
            // memory-mapped with row sizes, while names and realization values are locked files
            // without row sizes.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryAttributesFile(orgId, repId),
                AttributeFileSerializer.kFileSerializerType,
                AttributeFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryAttributesFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryAttributesFile(orgId, repId),
                AttributeFileSerializer.kFileSerializerType,
                AttributeFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryAttributeNamesFile(uint orgId, RepId repId)
        {
            // Attribute names go through the locked cache; only a Get accessor is offered.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryAttributeNamesFile(orgId, repId),
                AttributeNamesFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryAttributeRealizationsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryAttributeRealizationsFile(orgId, repId),
                AttributeRealizationsFileSerializer.kFileSerializerType,
                AttributeRealizationsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryAttributeRealizationsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryAttributeRealizationsFile(orgId, repId),
                AttributeRealizationsFileSerializer.kFileSerializerType,
                AttributeRealizationsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryAttributeRealizationValuesFile(uint orgId, RepId repId)
        {
            // Realization values are stored in a locked file, apart from the memory-mapped
            // realizations table above.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryAttributeRealizationValuesFile(orgId, repId),
                AttributeValuesFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryChangesetsFile(uint orgId, RepId repId)
        {
            // TryGet and Get for changesets pass identical serializer arguments and no upgrade
            // list.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryChangesetsFile(orgId, repId),
                ChangesetsFileSerializer.kFileSerializerType,
                ChangesetsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryChangesetsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryChangesetsFile(orgId, repId),
                ChangesetsFileSerializer.kFileSerializerType,
                ChangesetsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryBranchesFile(uint orgId, RepId repId)
        {
            // Branches follow the same split as attributes: a memory-mapped table here and a
            // locked names file below.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryBranchesFile(orgId, repId),
                BranchesFileSerializer.kFileSerializerType,
                BranchesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryBranchesFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryBranchesFile(orgId, repId),
                BranchesFileSerializer.kFileSerializerType,
                BranchesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryBranchNamesFile(uint orgId, RepId repId)
        {
            // Branch names file, locked, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryBranchNamesFile(orgId, repId),
                BranchNamesFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryLabelsFile(uint orgId, RepId repId)
        {
            // Labels table, memory-mapped; its names live in the locked file returned by
            // GetRepositoryLabelNamesFile.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryLabelsFile(orgId, repId),
                LabelsFileSerializer.kFileSerializerType,
                LabelsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryLabelsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryLabelsFile(orgId, repId),
                LabelsFileSerializer.kFileSerializerType,
                LabelsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryLabelNamesFile(uint orgId, RepId repId)
        {
            // Label names file, locked, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryLabelNamesFile(orgId, repId),
                LabelNamesFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryItemsFile(uint orgId, RepId repId)
        {
            // Items table; item names are kept in the locked file from GetRepositoryItemNameFile.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryItemsFile(orgId, repId),
                ItemsFileSerializer.kFileSerializerType,
                ItemsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryItemsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryItemsFile(orgId, repId),
                ItemsFileSerializer.kFileSerializerType,
                ItemsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile TryGetRepositoryMoveRealizationsFile(uint orgId, RepId repId)
        {
            // One of the few locked files with a TryGet accessor; both variants pass the same
            // serializer type and no upgrade list.
            return mLockedFilesCache.TryGet(mFilePaths.GetRepositoryMoveRealizationsFile(orgId, repId),
                MoveRealizationsFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryMoveRealizationsFile(uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryMoveRealizationsFile(orgId, repId),
                MoveRealizationsFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryRevisionsIndexFile(uint orgId, RepId repId)
        {
            // The revisions index uses UpgradeRevision.IndexUpgrades, while the revisions data
            // file below uses UpgradeRevision.Upgrades. The two lists are separate, so mixing them
            // up would run the wrong upgrades on a file.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryRevisionsIndexFile(orgId, repId),
                RevisionIndexFileSerializer.kFileSerializerType,
                RevisionIndexFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeRevision.IndexUpgrades);
        }

        public IMemoryMappedStorageFile GetRepositoryRevisionsIndexFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryRevisionsIndexFile(orgId, repId),
                RevisionIndexFileSerializer.kFileSerializerType,
                RevisionIndexFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeRevision.IndexUpgrades);
        }

        public IMemoryMappedStorageFile TryGetRepositoryRevisionsDataFile(uint orgId, RepId repId)
        {
            // TryGet for the revisions data file, passing the same UpgradeRevision.Upgrades list
            // as the Get variant.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryRevisionsDataFile(orgId, repId),
                RevisionDataFileSerializer.kFileSerializerType,
                RevisionDataFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeRevision.Upgrades);
        }

        public IMemoryMappedStorageFile GetRepositoryRevisionsDataFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryRevisionsDataFile(orgId, repId),
                RevisionDataFileSerializer.kFileSerializerType,
                RevisionDataFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeRevision.Upgrades);
        }

        public IMemoryMappedStorageFile GetRepositoryRevisionsDataBackupFile(uint orgId, RepId repId, string backupId)
        {
            // A backup copy keyed by backupId. Unlike GetRepositoryRevisionsDataFile, no upgrade
            // list is passed here.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryRevisionsDataBackupFile(orgId, repId, backupId),
                RevisionDataFileSerializer.kFileSerializerType,
                RevisionDataFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryLinksFile(uint orgId, RepId repId)
        {
            // Links follow the table-plus-names pattern: this memory-mapped file, a locked names
            // file, and a memory-mapped realizations file.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryLinksFile(orgId, repId),
                LinkFileSerializer.kFileSerializerType,
                LinkFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryLinksFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryLinksFile(orgId, repId),
                LinkFileSerializer.kFileSerializerType,
                LinkFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryLinkNamesFile(uint orgId, RepId repId)
        {
            // Link names file, locked, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryLinkNamesFile(orgId, repId),
                LinkNamesFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryLinkRealizationsFile(uint orgId, RepId repId)
        {
            // TryGet and Get for link realizations pass the same serializer type and row size.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryLinkRealizationsFile(orgId, repId),
                LinkRealizationsFileSerializer.kFileSerializerType,
                LinkRealizationsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryLinkRealizationsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryLinkRealizationsFile(orgId, repId),
                LinkRealizationsFileSerializer.kFileSerializerType,
                LinkRealizationsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryRevisionMergesFile(uint orgId, RepId repId)
        {
            // Revision merges table; both accessors share serializer type and row size.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryRevisionMergesFile(orgId, repId),
                RevisionMergesFileSerializer.kFileSerializerType,
                RevisionMergesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryRevisionMergesFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryRevisionMergesFile(orgId, repId),
                RevisionMergesFileSerializer.kFileSerializerType,
                RevisionMergesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryChildItemIndexFile(uint orgId, RepId repId)
        {
            // The child item index and data files are separate memory-mapped files, each with its
            // own serializer and row size.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryChildItemIndexFile(orgId, repId),
                ChildItemIndexFileSerializer.kFileSerializerType,
                ChildItemIndexFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryChildItemIndexFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryChildItemIndexFile(orgId, repId),
                ChildItemIndexFileSerializer.kFileSerializerType,
                ChildItemIndexFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryChildItemDataFile(uint orgId, RepId repId)
        {
            // Child item data; the index file above has its own serializer and row size.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryChildItemDataFile(orgId, repId),
                ChildItemDataFileSerializer.kFileSerializerType,
                ChildItemDataFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryChildItemDataFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryChildItemDataFile(orgId, repId),
                ChildItemDataFileSerializer.kFileSerializerType,
                ChildItemDataFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile TryGetRepositoryXlinkDataFile(uint orgId, RepId repId)
        {
            // Xlink data is a locked file with both TryGet and Get accessors.
            return mLockedFilesCache.TryGet(mFilePaths.GetRepositoryXlinkDataFile(orgId, repId),
                XlinkDataFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryXlinkDataFile(uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryXlinkDataFile(orgId, repId),
                XlinkDataFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryItemNameFile(uint orgId, RepId repId)
        {
            // Item names, locked, Get only; the items table itself is memory-mapped.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryItemNameFile(orgId, repId),
                ItemNamesFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// Returns the highest blob data file number known for the repository. After the first
        /// call, the value comes from memory rather than from the file system.
        /// </summary>
        internal uint GetRepositoryBlobDataLastFileNumber(uint orgId, RepId repId)
        {
            // One lock guards the dictionary for both reading and filling, so two threads cannot
            // both miss and then race to store different values.
            lock (mLastBlobFileByRepLock)
            {
                uint lastFile;

                // The dictionary is keyed by RepId only; orgId is used just to build the path on a
                // cache miss.
                if (mLastBlobFileByRep.TryGetValue(repId, out lastFile))
                    return lastFile;

                // Derives the last number from the count of blob data files on disk. With three
                // files the stored and returned value is 2. The result is cached so the directory
                // is not scanned again.
                lastFile = mFilePaths.GetRepositoryBlobDataNumFiles(orgId, repId) - 1;
                mLastBlobFileByRep[repId] = lastFile;

                return lastFile;
            }
        }

        /// <summary>
        /// Records a new blob data file number. The stored value only grows; a smaller or equal
        /// number leaves it unchanged.
        /// </summary>
        internal void UpdateRepositoryBlobDataLastFileNumber(uint orgId, RepId repId, uint numFile)
        {
            lock (mLastBlobFileByRepLock)
            {
                uint lastFile;

                // Example: with 4 recorded, numFile 3 or 4 returns here and 4 stays; numFile 5
                // replaces it. With no entry yet, numFile is stored as given without scanning the
                // disk.
                if (mLastBlobFileByRep.TryGetValue(repId, out lastFile) && lastFile >= numFile)
                    return;

                mLastBlobFileByRep[repId] = numFile;
            }
        }

        internal LockedStorageFile GetRepositoryBlobDataFile(uint orgId, RepId repId, uint fileNumber)
        {
            // Each numbered blob data file is a separate locked file. The number is not checked
            // against the last recorded number, so the caller picks a valid one.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryBlobDataFile(orgId, repId, fileNumber),
                BlobDataFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryBlobIndexFile(uint orgId, RepId repId)
        {
            // Blob index table; TryGet and Get share serializer type and row size.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryBlobIndexFile(orgId, repId),
                BlobIndexFileSerializer.kFileSerializerType,
                BlobIndexFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryBlobIndexFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryBlobIndexFile(orgId, repId),
                BlobIndexFileSerializer.kFileSerializerType,
                BlobIndexFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryBlobIndexBackupFile(uint orgId, RepId repId, string backupId)
        {
            // A backup of the blob index keyed by backupId, read with the same serializer type and
            // row size as the live index.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryBlobIndexBackupFile(orgId, repId, backupId),
                BlobIndexFileSerializer.kFileSerializerType,
                BlobIndexFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryPendingBlobsListFile(uint orgId, RepId repId, string operationId)
        {
            // Each operationId gets its own pending blobs list file under the repository.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryPendingBlobsListFile(orgId, repId, operationId),
                PendingBlobsListFileSerializer.kFileSerializerType,
                PendingBlobsListFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// This is an iterator: the directory is not listed when the method is called but on the
        /// first MoveNext, and each file is opened only as the caller reaches it.
        /// </summary>
        public IEnumerable<IMemoryMappedStorageFile> EnumerateAllRepositoryPendingBlobListFiles(uint orgId, RepId repId)
        {
            // The listing is taken once into an array, so files added or removed while enumerating
            // do not change which paths are visited.
            string[] fullPaths = mFilePaths.ListRepositoryPendingBlobsListFiles(orgId, repId);

            // Each listed path is opened through Get with the pending blobs list serializer, as
            // GetRepositoryPendingBlobsListFile does for a single operation.
            foreach (string fullPath in fullPaths)
                yield return mMemoryFilesCache.Get(fullPath,
                            PendingBlobsListFileSerializer.kFileSerializerType,
                            PendingBlobsListFileSerializer.kMaxRowSize,
                            mFilePaths.GetBaseDirectory());
        }


        public IMemoryMappedStorageFile TryGetRepositoryBlobReferencesFile(uint orgId, RepId repId)
        {
            // Blob references table; both accessors pass identical arguments.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryBlobReferencesFile(orgId, repId),
                BlobReferencesFileSerializer.kFileSerializerType,
                BlobReferencesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryBlobReferencesFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryBlobReferencesFile(orgId, repId),
                BlobReferencesFileSerializer.kFileSerializerType,
                BlobReferencesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        internal IMemoryMappedStorageFile GetRepositoryCollabRevisionBlobsFile(uint orgId, RepId repId)
        {
            // Internal accessor, Get only, for the collab revision blobs table.
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryCollabRevisionBlobsFile(orgId, repId),
                CollabRevisionBlobsFileSerializer.kFileSerializerType,
                CollabRevisionBlobsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryFileToUploadInfoFile(uint orgId, RepId repId)
        {
            // The file-to-upload info file is opened with UpgradeFileToUploadInfo.Upgrades in both
            // TryGet and Get.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryFileToUploadInfoFile(orgId, repId),
                FileToUploadInfoFileSerializer.kFileSerializerType,
                FileToUploadInfoFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeFileToUploadInfo.Upgrades);
        }

        public IMemoryMappedStorageFile GetRepositoryFileToUploadInfoFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryFileToUploadInfoFile(orgId, repId),
                FileToUploadInfoFileSerializer.kFileSerializerType,
                FileToUploadInfoFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeFileToUploadInfo.Upgrades);
        }

        public IMemoryMappedStorageFile TryGetRepositoryReferencesFile(uint orgId, RepId repId)
        {
            // References table; TryGet and Get share serializer type and row size.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReferencesFile(orgId, repId),
                ReferenceFileSerializer.kFileSerializerType,
                ReferenceFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryReferencesFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReferencesFile(orgId, repId),
                ReferenceFileSerializer.kFileSerializerType,
                ReferenceFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryReplicationSourcesFile(uint orgId, RepId repId)
        {
            // Replication sources are a locked file, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryReplicationSourcesFile(orgId, repId),
                ReplicationSourceFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryReplicationLogFile(uint orgId, RepId repId)
        {
            // The replication log and its mapping file below are separate memory-mapped tables,
            // each with its own serializer.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReplicationLogFile(orgId, repId),
                ReplicationLogFileSerializer.kFileSerializerType,
                ReplicationLogFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryReplicationLogFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReplicationLogFile(orgId, repId),
                ReplicationLogFileSerializer.kFileSerializerType,
                ReplicationLogFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile TryGetRepositorySecuredPathsFile(uint orgId, RepId repId)
        {
            // Secured paths are a locked file with TryGet and Get; secured items below are a
            // memory-mapped table, and their tags a locked file.
            return mLockedFilesCache.TryGet(mFilePaths.GetRepositorySecuredPathsFile(orgId, repId),
                SecuredPathFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositorySecuredPathsFile(uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetRepositorySecuredPathsFile(orgId, repId),
                SecuredPathFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositorySecuredItemsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositorySecuredItemsFile(orgId, repId),
                SecuredItemFileSerializer.kFileSerializerType,
                SecuredItemFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositorySecuredItemsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositorySecuredItemsFile(orgId, repId),
                SecuredItemFileSerializer.kFileSerializerType,
                SecuredItemFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositorySecuredItemTagsFile(uint orgId, RepId repId)
        {
            // Secured item tags, locked, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetRepositorySecuredItemTagsFile(orgId, repId),
                SecuredItemTagsFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryReplicationLogMappingFile(uint orgId, RepId repId)
        {
            // Replication log mapping; TryGet and Get pass the same serializer arguments.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReplicationLogMappingFile(orgId, repId),
                ReplicationLogMappingFileSerializer.kFileSerializerType,
                ReplicationLogMappingFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryReplicationLogMappingFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReplicationLogMappingFile(orgId, repId),
                ReplicationLogMappingFileSerializer.kFileSerializerType,
                ReplicationLogMappingFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryReviewsFile(uint orgId, RepId repId)
        {
            // Reviews are opened with UpgradeReview.Upgrades by both accessors. Review users,
            // progress and progress detail below carry no upgrade list.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReviewsFile(orgId, repId),
                ReviewsFileSerializer.kFileSerializerType,
                ReviewsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeReview.Upgrades);
        }

        public IMemoryMappedStorageFile GetRepositoryReviewsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReviewsFile(orgId, repId),
                ReviewsFileSerializer.kFileSerializerType,
                ReviewsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeReview.Upgrades);
        }

        public IMemoryMappedStorageFile TryGetRepositoryReviewUsersFile(uint orgId, RepId repId)
        {
            // Review users table, no upgrade list.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReviewUsersFile(orgId, repId),
                ReviewUsersFileSerializer.kFileSerializerType,
                ReviewUsersFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryReviewUsersFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReviewUsersFile(orgId, repId),
                ReviewUsersFileSerializer.kFileSerializerType,
                ReviewUsersFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryReviewProgressFile(uint orgId, RepId repId)
        {
            // Review progress table; its detail rows sit in a separate file with its own
            // serializer.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReviewProgressFile(orgId, repId),
                ReviewProgressFileSerializer.kFileSerializerType,
                ReviewProgressFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryReviewProgressFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReviewProgressFile(orgId, repId),
                ReviewProgressFileSerializer.kFileSerializerType,
                ReviewProgressFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryReviewProgressDetailFile(uint orgId, RepId repId)
        {
            // Review progress detail table, TryGet and Get with identical arguments.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReviewProgressDetailFile(orgId, repId),
                ReviewProgressDetailFileSerializer.kFileSerializerType,
                ReviewProgressDetailFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetRepositoryReviewProgressDetailFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReviewProgressDetailFile(orgId, repId),
                ReviewProgressDetailFileSerializer.kFileSerializerType,
                ReviewProgressDetailFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryReviewTitlesFile(uint orgId, RepId repId)
        {
            // Review titles are kept in a locked file, apart from the memory-mapped reviews table.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryReviewTitlesFile(orgId, repId),
                ReviewTitlesFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetRepositoryReviewCommentsFile(uint orgId, RepId repId)
        {
            // Review comments carry their own upgrade list, UpgradeCodeReviewComment.Upgrades,
            // passed by both TryGet and Get.
            return mMemoryFilesCache.TryGet(mFilePaths.GetRepositoryReviewCommentsFile(orgId, repId),
                ReviewCommentsFileSerializer.kFileSerializerType,
                ReviewCommentsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeCodeReviewComment.Upgrades);
        }

        public IMemoryMappedStorageFile GetRepositoryReviewCommentsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetRepositoryReviewCommentsFile(orgId, repId),
                ReviewCommentsFileSerializer.kFileSerializerType,
                ReviewCommentsFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory(),
                UpgradeCodeReviewComment.Upgrades);
        }

        public LockedStorageFile GetRepositoryReviewCommentSpecsFile(uint orgId, RepId repId)
        {
            // Review comment specs, locked, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryReviewCommentSpecsFile(orgId, repId),
                ReviewCommentSpecsFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryObjectIdFile(uint orgId, RepId repId)
        {
            // Passes true as the fourth argument to the locked cache, unlike the name and data
            // locked files above. The ACL id, changeset id and shelve id Get accessors do the
            // same.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryObjectIdFile(orgId, repId),
                ObjectIdFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory(), true);
        }

        public LockedStorageFile GetRepositoryAclIdFile(uint orgId, RepId repId)
        {
            // Same serializer type and true argument as GetRepositoryObjectIdFile, over the ACL id
            // path.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryAclIdFile(orgId, repId),
                ObjectIdFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory(), true);
        }

        public LockedStorageFile TryGetRepositoryChangesetIdFile(uint orgId, RepId repId)
        {
            // The TryGet variant passes no boolean, while GetRepositoryChangesetIdFile passes
            // true, so the two go through different locked-cache overloads.
            return mLockedFilesCache.TryGet(mFilePaths.GetRepositoryChangesetIdFile(orgId, repId),
                ObjectIdFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryChangesetIdFile(uint orgId, RepId repId)
        {
            // Passes true, matching the other id files opened through Get.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryChangesetIdFile(orgId, repId),
                ObjectIdFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory(), true);
        }

        public LockedStorageFile TryGetRepositoryShelveIdFile(uint orgId, RepId repId)
        {
            // TryGet without the boolean, mirroring TryGetRepositoryChangesetIdFile.
            return mLockedFilesCache.TryGet(mFilePaths.GetRepositoryShelveIdFile(orgId, repId),
                ObjectIdFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetRepositoryShelveIdFile(uint orgId, RepId repId)
        {
            // Get with true, as for the other per-repository id files.
            return mLockedFilesCache.Get(mFilePaths.GetRepositoryShelveIdFile(orgId, repId),
                ObjectIdFileSerializer.kFileSerializerType, mFilePaths.GetBaseDirectory(), true);
        }

        public LockedStorageFile GetPurgeExtensionsFile(uint orgId)
        {
            // The purge data is split into purge extensions and paths, which are locked files, and
            // purge revisions, file types and purges, which are memory-mapped tables. All are per
            // organization.
            return mLockedFilesCache.Get(mFilePaths.GetPurgeExtensionsFile(orgId),
                PurgeExtensionsFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetPurgePathsFile(uint orgId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetPurgePathsFile(orgId),
                PurgePathsFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetPurgeRevisionsFile(uint orgId)
        {
            // TryGet and Get for purge revisions pass the same serializer type and row size.
            return mMemoryFilesCache.TryGet(mFilePaths.GetPurgeRevisionsFile(orgId),
                PurgeRevisionsFileSerializer.kFileSerializerType,
                PurgeRevisionsFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetPurgeRevisionsFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetPurgeRevisionsFile(orgId),
                PurgeRevisionsFileSerializer.kFileSerializerType,
                PurgeRevisionsFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetPurgeFileTypesFile(uint orgId)
        {
            // Purge file types table, per organization.
            return mMemoryFilesCache.TryGet(mFilePaths.GetPurgeFileTypesFile(orgId),
                PurgeFileTypesFileSerializer.kFileSerializerType,
                PurgeFileTypesFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetPurgeFileTypesFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetPurgeFileTypesFile(orgId),
                PurgeFileTypesFileSerializer.kFileSerializerType,
                PurgeFileTypesFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetPurgesFile(uint orgId)
        {
            // Purges table; both accessors share arguments.
            return mMemoryFilesCache.TryGet(mFilePaths.GetPurgesFile(orgId),
                PurgesFileSerializer.kFileSerializerType,
                PurgesFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetPurgesFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetPurgesFile(orgId),
                PurgesFileSerializer.kFileSerializerType,
                PurgesFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetJobsFile(uint orgId)
        {
            // Jobs are a memory-mapped table with Get only; their strings are stored in the locked
            // file below.
            return mMemoryFilesCache.Get(mFilePaths.GetJobsFile(orgId),
                JobsFileSerializer.kFileSerializerType,
                JobsFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetJobStringsFile(uint orgId)
        {
            // Job strings, locked, per organization.
            return mLockedFilesCache.Get(mFilePaths.GetJobStringsFile(orgId),
                JobStringsFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetWorkspaceSharesFile(uint orgId)
        {
            // Workspace shares table per organization; share names are kept in a locked file.
            return mMemoryFilesCache.TryGet(mFilePaths.GetWorkspaceSharesFile(orgId),
                WorkspaceSharesFileSerializer.kFileSerializerType,
                WorkspaceSharesFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetWorkspaceSharesFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetWorkspaceSharesFile(orgId),
                WorkspaceSharesFileSerializer.kFileSerializerType,
                WorkspaceSharesFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetWorkspaceShareNamesFile(uint orgId)
        {
            // Workspace share names, locked, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetWorkspaceShareNamesFile(orgId),
                WorkspaceShareNamesFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetUvcsConnectionsFile(uint orgId, RepId repId)
        {
            // The UVCS connections table is per repository. The workspace tree names and metadata
            // id files below are further keyed by a connection id.
            return mMemoryFilesCache.TryGet(mFilePaths.GetUvcsConnectionsFile(orgId, repId),
                UvcsConnectionFileSerializer.kFileSerializerType,
                UvcsConnectionFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetUvcsConnectionsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetUvcsConnectionsFile(orgId, repId),
                UvcsConnectionFileSerializer.kFileSerializerType,
                UvcsConnectionFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetUvcsConnectionsWorkspaceTreeNamesFile(
            uint orgId,
            RepId repId,
            System.Guid connectionId)
        {
            // One file per connection: the path takes the connection Guid as well as organization
            // and repository.
            return mLockedFilesCache.Get(
                mFilePaths.GetUvcsConnectionsWorkspaceTreeNamesFile(orgId, repId, connectionId),
                WorkspaceTreeNamesFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetUvcsConnectionsMetadataIdFile(
            uint orgId,
            RepId repId,
            System.Guid connectionId)
        {
            // Also one file per connection Guid, with its own serializer type.
            return mLockedFilesCache.Get(
                mFilePaths.GetUvcsConnectionsMetadataIdFile(orgId, repId, connectionId),
                UvcsConnectionsMetadataIdFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetUvcsConnectionNamesFile(uint orgId, RepId repId)
        {
            // Connection names, paths and servers are three separate locked files per repository.
            return mLockedFilesCache.Get(mFilePaths.GetUvcsConnectionNamesFile(orgId, repId),
                UvcsConnectionNamesFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetUvcsConnectionPathsFile(uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetUvcsConnectionPathsFile(orgId, repId),
                UvcsConnectionPathsFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetUvcsConnectionServersFile(uint orgId, RepId repId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetUvcsConnectionServersFile(orgId, repId),
                UvcsConnectionServersFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetGitConnectionsFile(uint orgId, RepId repId)
        {
            // Git connections use the Get overload with false and UpgradeGitConnections.Upgrades;
            // the TryGet variant below passes the same upgrade list.
            return mLockedFilesCache.Get(mFilePaths.GetGitConnectionsFile(orgId, repId),
                GitConnectionsFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory(),
                false,
                UpgradeGitConnections.Upgrades);
        }

        public LockedStorageFile TryGetGitConnectionsFile(uint orgId, RepId repId)
        {
            // TryGet for git connections, with the same upgrade list as the Get variant.
            return mLockedFilesCache.TryGet(mFilePaths.GetGitConnectionsFile(orgId, repId),
                GitConnectionsFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory(),
                UpgradeGitConnections.Upgrades);
        }

        public IMemoryMappedStorageFile TryGetWorkspaceGitLfsRevisionsFile(uint orgId, RepId repId)
        {
            // Both accessors build the path with GetGitLfsRevisionsFile and read it with the
            // workspace Git LFS revisions serializer.
            return mMemoryFilesCache.TryGet(mFilePaths.GetGitLfsRevisionsFile(orgId, repId),
              WorkspaceGitLfsRevisionsFileSerializer.kFileSerializerType,
              WorkspaceGitLfsRevisionsFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetWorkspaceGitLfsRevisionsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetGitLfsRevisionsFile(orgId, repId),
                WorkspaceGitLfsRevisionsFileSerializer.kFileSerializerType,
                WorkspaceGitLfsRevisionsFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetWorkspaceUvcsBlobMappingsFile(uint orgId, RepId repId)
        {
            // UVCS blob mappings table; target repositories are kept in the locked file below.
            return mMemoryFilesCache.TryGet(mFilePaths.GetWorkspaceUvcsBlobMappingsFile(orgId, repId),
                WorkspaceUvcsBlobMappingFileSerializer.kFileSerializerType,
                WorkspaceUvcsBlobMappingFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetWorkspaceUvcsBlobMappingsFile(uint orgId, RepId repId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetWorkspaceUvcsBlobMappingsFile(orgId, repId),
                WorkspaceUvcsBlobMappingFileSerializer.kFileSerializerType,
                WorkspaceUvcsBlobMappingFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetWorkspaceUvcsBlobTargetRepositoriesFile(uint orgId, RepId repId)
        {
            // Target repositories for the UVCS blob mappings, locked, Get only.
            return mLockedFilesCache.Get(mFilePaths.GetWorkspaceUvcsBlobTargetRepositoriesFile(orgId, repId),
                WorkspaceUvcsBlobTargetRepositoriesFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetAccessTokenAllowlistFile(uint orgId)
        {
            // Access token allowlist, per organization, with TryGet and Get sharing arguments.
            return mMemoryFilesCache.TryGet(mFilePaths.GetAccessTokenAllowlistFile(orgId),
                AccessTokenAllowlistFileSerializer.kFileSerializerType,
                AccessTokenAllowlistFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetAccessTokenAllowlistFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetAccessTokenAllowlistFile(orgId),
                AccessTokenAllowlistFileSerializer.kFileSerializerType,
                AccessTokenAllowlistFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile TryGetAccessTokensFile(uint orgId)
        {
            // Access tokens table; descriptions are stored apart in a locked file.
            return mMemoryFilesCache.TryGet(mFilePaths.GetAccessTokensFile(orgId),
                AccessTokensFileSerializer.kFileSerializerType,
                AccessTokensFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public IMemoryMappedStorageFile GetAccessTokensFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetAccessTokensFile(orgId),
                AccessTokensFileSerializer.kFileSerializerType,
                AccessTokensFileSerializer.kMaxRowSize, mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetAccessTokensDescriptionsFile(uint orgId)
        {
            // Token descriptions, locked, per organization.
            return mLockedFilesCache.Get(mFilePaths.GetAccessTokensDescriptionsFile(orgId),
                TokensDescriptionsFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// Ties the configured blob data file size to the storage on disk. The first run records
        /// it, and later runs must use the same value or fail.
        /// </summary>
        internal void ValidateBlobDataSize()
        {
            // info.dat sits at a fixed path under the storage root, not under an organization or
            // repository.
            string storageInfoFile = mFilePaths.GetFixedRootFilePath(STORAGE_INFO_FILE_NAME);

            // A missing info.dat is taken as new storage: the current size is written and accepted
            // without comparison.
            if (!File.Exists(storageInfoFile))
            {
                StorageInfoSerializer.WriteStorageInfo(mBlobDataFileMaxSize, storageInfoFile);
                return;
            }

            // Existing storage: the stored size must equal mBlobDataFileMaxSize exactly. A larger
            // or a smaller configured value both fail.
            if (mBlobDataFileMaxSize == StorageInfoSerializer.ReadBlobDataSize(storageInfoFile))
                return;

            // Thrown rather than adjusted, so a changed configuration stops startup instead of
            // writing blob files with a size that differs from the stored one.
            throw new System.Exception("The BlobData file size cannot be changed on existing storage");
        }

        /// <summary>
        /// Throws when the storage base directory's disk has at most 100 MB free, and returns
        /// quietly when there is more or when the free space cannot be read.
        /// </summary>
        public void EnsureMinDiskFreeSpace()
        {
            // Starts at 0 so the variable is assigned on every path; after a failed measurement
            // the method returns before it is read.
            ulong freeSpaceInBytes = 0;

            try
            {
                // Measured on the disk holding the base directory, so other disks used by the
                // process are not checked.
                freeSpaceInBytes = DiskFreeSpaceChecker.GetDiskFreeSpace(mFilePaths.GetBaseDirectory());

                // The comparison is strict: exactly 104,857,600 bytes free is not enough and leads
                // to the exception below.
                if (freeSpaceInBytes > MIN_DISK_FREE_SPACE_IN_BYTES)
                    return;
            }
            catch (System.Exception ex)
            {
                // A failed measurement is logged at Info level and treated as enough space, so a
                // failing check never blocks the operation.
                mLog.InfoFormat(
                    "The available storage free disk space cannot be checked. Error:{0}", ex.Message);
                // Returning here keeps the exception below for a measured shortage only.
                return;
            }

            // The logged message carries the measured byte count, which the thrown message leaves
            // out.
            mLog.DebugFormat(
                "There is not enough free disk space. Jet storage requires at least 100 MB " +
                "and there are only {0} bytes", freeSpaceInBytes);

            // Raised only after a successful measurement that found the disk at or under the
            // limit.
            throw new System.Exception(
                "There is not enough free disk space to complete the operation. " +
                "Jet storage requires at least 100 MB of free space to work properly.");
        }

        /// <summary>
        /// Built once in the constructor and never replaced; BuildForBasePath creates new caches
        /// instead of sharing these.
        /// </summary>
        readonly MemoryMappedStorageFilesCache mMemoryFilesCache;
        readonly LockedStorageFilesCache mLockedFilesCache;
        readonly StorageFilePaths mFilePaths;
        /// <summary>
        /// The value checked against info.dat and exposed as BlobDataFileSize.
        /// </summary>
        readonly long mBlobDataFileMaxSize;
        readonly JetMode mJetMode;
        readonly Codice.CM.Server.ShareFolder mShareFolder;
        readonly Codice.CM.Server.IActiveAlertTopic mMetadataAlertTopic;

        const ulong MIN_DISK_FREE_SPACE_IN_MB = 100;
        /// <summary>
        /// 100 × 1024 × 1024 = 104,857,600 bytes; the arithmetic is done on ulong constants, so it
        /// cannot overflow an int.
        /// </summary>
        const ulong MIN_DISK_FREE_SPACE_IN_BYTES =
            MIN_DISK_FREE_SPACE_IN_MB * 1024 * 1024;

        /// <summary>
        /// Resolved through GetFixedRootFilePath, so it is found at the same place whichever
        /// organization is in use.
        /// </summary>
        const string STORAGE_INFO_FILE_NAME = "info.dat";

        /// <summary>
        /// Caches the last blob data file number per repository. It is read and written only under
        /// mLastBlobFileByRepLock and is never cleared by this class.
        /// </summary>
        Dictionary<RepId, uint> mLastBlobFileByRep =
            new Dictionary<RepId, uint>();

        /// <summary>
        /// A dedicated lock object, used only by the two blob file number methods.
        /// </summary>
        object mLastBlobFileByRepLock = new object();

        /// <summary>
        /// Static, so all instances, including those from BuildForBasePath, write to the same
        /// datalayerfs logger.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
