/*
 * Keeps the per-organization repository catalog on disk. A memory-mapped repositories file holds
 * one row per repository. Each row points by offset into a separate names file, and rows move
 * between the Available, Moved, MovedDeletedParent and Deleted states. Most write operations first
 * register writing activity for the organization. They then turn names into offsets, check for
 * duplicates and cycles, and write or update rows. CreateRepository only allocates an id and
 * writes the per-repository sequence and info files; RegisterNewRepository adds the row. Removal
 * either drops rows and caches outright, or marks rows Deleted and moves the metadata directory to
 * a deleted location, which RestoreRepository moves back. The type, container, seid and tree
 * caches are cleared alongside these row changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.ReposDeletion;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.WritingActivity;


namespace DatalayerFs
{
    /// <summary>
    /// All fields are readonly and set once by the constructor. Helpers that only need paths are
    /// static, so the two public static entry points can build storage without creating an
    /// instance.
    /// </summary>
    public class RepositoryStore : IRepositoryStore
    {
        /// <summary>
        /// Builds the repositories-level files for organization id 0. This is the same work
        /// CreateRepositoriesData does for a given organization, minus the existence check, purge,
        /// workspace, permission and info steps.
        /// </summary>
        public static void CreateRepositoriesContentsWithoutOrganization(
            StorageFilePaths storageFilePaths)
        {
            CreateRepositoriesContents(
                0, storageFilePaths);
        }

        /// <summary>
        /// Creates the per-repository id files under organization id 0. Callers that work without
        /// organizations get the same initial sequence values that CreateRepository writes.
        /// </summary>
        public static void InitializeRepositorySequencesWithoutOrganization(
            RepId repId,
            RepositoryType repositoryType,
            StorageFilePaths storageFilePaths)
        {
            InitializeRepositorySequences(
                0, repId, repositoryType,
                storageFilePaths);
        }

        /// <summary>
        /// mRegisterWritingActivity may be null; every use of it checks for that.
        /// useDeletedReposFile decides whether RemoveRepository hard-deletes or soft-deletes.
        /// </summary>
        internal RepositoryStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            TreeCache treeCache,
            CachesContainer cachesContainer,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock,
            UpgradeManager upgradeManager,
            RegisterWritingActivity registerWritingActivity,
            ShareFolder shareFolder,
            string readCachePath,
            string writeCachePath,
            bool useDeletedReposFile,
            Cloud.IDeleteRepositoryBlobs deleteRepositoryBlobs,
            RepositoryTypeCache repositoryTypeCache)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mTreeCache = treeCache;
            mCachesContainer = cachesContainer;
            mSeidActivator = seidActivator;
            mSeidCreationLock = seidCreationLock;
            mUpgradeManager = upgradeManager;
            mRegisterWritingActivity = registerWritingActivity;
            mShareFolder = shareFolder;
            mReadCachePath = readCachePath;
            mWriteCachePath = writeCachePath;
            mUseDeletedReposFile = useDeletedReposFile;
            mDeleteRepositoryBlobs = deleteRepositoryBlobs;
            mRepositoryTypeCache = repositoryTypeCache;
        }

        /// <summary>
        /// Returns false and changes nothing when both the repositories directory and a written
        /// info file exist. Otherwise it creates every file and returns true. The info file is
        /// written last, so a run interrupted earlier leaves IsInfoWritten false and the next call
        /// repeats the whole setup.
        /// </summary>
        bool IRepositoryStore.CreateRepositoriesData(
            uint orgId)
        {
            RegisterWritingActivity(
                orgId,
                mRegisterWritingActivity);

            // Both conditions are needed. A directory alone, without the info file, is treated as
            // an incomplete setup.
            if (IsStorageCreated(orgId, mStorageFiles.Paths) &&
                InfoFileSerializer.IsInfoWritten(
                    mStorageFiles.GetRepositoriesInfoFile(orgId)))
            {
                mLog.Info(
                    "Repositories storage already exists and it is correctly initialized");
                return false; 
            }

            CreateRepositoriesContents(
                orgId, mStorageFiles.Paths);

            // Purge files are created only when purge is enabled in the server configuration.
            // Enabling it later does not create them through this method, because the early return
            // above fires first.
            if (ServerConf.Get().IsPurgeEnabled())
            {
                CreatePurgeStorage(
                    orgId, mStorageFiles.Paths);
            }

            // Workspace share files follow the same rule as purge: they are created only if
            // workspaces are enabled at the time of this first initialization.
            if (ServerConf.Get().AreWorkspacesEnabled())
            {
                CreateWorkspaceStorage(
                    orgId, mStorageFiles.Paths);
            }

            mUpgradeManager.InitJetVersion();

            // Seeds the repositories-level seid, ACL and ACL entry files so the organization
            // starts with one entry granting all permissions to everybody.
            WritePermissions(orgId, mStorageFiles);

            // Writing the info file marks initialization as complete for the check at the start of
            // this method.
            InfoFileSerializer.Write(
                new InfoData(2),
                mStorageFiles.GetRepositoriesInfoFile(orgId));

            return true;
        }

        /// <summary>
        /// Allocates a fresh repository id, creates its sequence files and writes its internal
        /// info. It does not add a row to the repositories file; RegisterNewRepository does that.
        /// The returned RepositoryInfo carries the full repositoryName even when only the module's
        /// own name was stored on disk.
        /// </summary>
        RepositoryInfo IRepositoryStore.CreateRepository(
            uint orgId,
            string repositoryName,
            Guid repGuid,
            Module module,
            RepId parentRepId,
            RepositoryType type,
            SEID owner)
        {
            RegisterWritingActivity(
                orgId,
                mRegisterWritingActivity);

            // GetNewRepId skips any id whose metadata directory already exists, so a new
            // repository never lands on leftover storage.
            RepId repId = GetNewRepId(orgId);

            InitializeRepositorySequences(
                orgId, repId, type,
                mStorageFiles.Paths);

            // For a module only the child name is stored, not the full module path. The owner is
            // turned into a per-repository seid id, and that seid is created if it is missing.
            SaveRepositoryInternalInfo(
                orgId, repId, repGuid,
                module == null ? repositoryName : module.ModuleName,
                GetRepositorySeidId(orgId, repId, owner),
                (byte)type,
                new InfoData(2));

            return new RepositoryInfo(
                repId, repositoryName,
                null, repGuid, type,
                owner);
        }

        /// <summary>
        /// Adds the catalog row for a repository that CreateRepository prepared. The name is stored
        /// once in the names file and referenced by offset; the owner uses the repositories-level
        /// seid, not the per-repository one. RemoveMovedRepositories runs against the file before
        /// the new row is written.
        /// </summary>
        void IRepositoryStore.RegisterNewRepository(
            uint orgId,
            RepositoryInfo repInfo,
            Module module,
            RepId parentRepId)
        {
            RegisterWritingActivity(
                orgId,
                mRegisterWritingActivity);

            // GetNameOffset reuses an existing offset when the same string is already in the names
            // file. Two repositories with the same name under different parents therefore share
            // one offset, and only the parent ids tell them apart.
            uint repNameOffset = GetNameOffset(
                module == null ? repInfo.Name : module.ModuleName,
                mStorageFiles.GetRepositoryNamesFile(orgId));

            RepositoryRow row = new RepositoryRow(
                repInfo.Id.Id,
                repInfo.Id.DeprecatedModuleId,
                repInfo.GUID,
                SystemDateTime.GetDateTime().Ticks,
                parentRepId.Id,
                parentRepId.DeprecatedModuleId,
                GetRepositoriesSeidId(orgId, repInfo.Owner),
                repNameOffset,
                (byte)repInfo.Type,
                0);

            IMemoryMappedStorageFile repositoriesFile =
                mStorageFiles.GetRepositoriesFile(orgId);

            RemoveMovedRepositories.ForNewRepositoryName(
                row.Type,
                repNameOffset,
                parentRepId.Id,
                parentRepId.DeprecatedModuleId,
                repositoriesFile);

            RepositoryWriter.Write(ref row, repositoriesFile);
        }

        /// <summary>
        /// Handles both a plain rename and a move. A module-form name such as parent/child moves
        /// the repository under the named parent. A plain name moves it to the root, because the
        /// parent defaults to RepId.Invalid. Deleted repositories are renamed in place. Available
        /// ones leave their old row as a Moved record and get an updated row with the new name and
        /// parent.
        /// </summary>
        void IRepositoryStore.RenameRepository(
            uint orgId,
            RepId repId,
            string newName)
        {
            RegisterWritingActivity(
                orgId,
                mRegisterWritingActivity);

            // The lookup tries Available rows first and falls back to deleted ones. The flag
            // selects the in-place update path further down and skips the duplicate-name check.
            bool isDeletedRepository = false;
            RepositoryRow repo = RepositoryQuery.GetRepositoryByRepId(
                    orgId, repId, mStorageFiles);

            if (RepositoryRow.IsEmpty(ref repo))
            {
                repo = RepositoryQuery.GetDeletedRepositoryByRepId(
                    orgId, repId, mStorageFiles);

                isDeletedRepository = true;

                if (RepositoryRow.IsEmpty(ref repo))
                {
                    throw new CmException("REP_NOT_FOUND", repId);
                }
            }

            string moduleParent = string.Empty;
            string repositoryName = newName;

            // Splits a module-form name into the child name, which is stored, and the parent path,
            // which is resolved to a row. A name with an empty child part is rejected before
            // anything is written.
            if (Module.IsModule(newName))
            {
                Module module = Module.FromString(newName);
                repositoryName = module.ModuleName;

                if (string.IsNullOrEmpty(repositoryName))
                {
                    throw new CmException(
                        "INVALID_MODULE_NAME",
                        newName);
                }

                moduleParent = module.GetParentRepo();
            }

            // A repository that has a parent and a nonzero DeprecatedModuleId must be given a
            // module-form name. Renaming it with a plain name would move it to the root, and that
            // is refused here.
            if (RepositoryRow.HasParent(ref repo) &&
                string.IsNullOrEmpty(moduleParent) &&
                (repo.DeprecatedModuleId != 0))
            {
                throw new CmException(
                    "RENAME_MODULE_WITHOUT_MODULE_NAME");
            }

            IMemoryMappedStorageFile repositoriesFile =
                mStorageFiles.GetRepositoriesFile(orgId);

            // RepId.Invalid is the parent value used for root-level repositories. It stays in
            // place when the new name has no module parent.
            uint newParentId = RepId.Invalid.Id;
            uint newParentDeprecatedModuleId = RepId.Invalid.DeprecatedModuleId;

            if (!string.IsNullOrEmpty(moduleParent))
            {
                // The new parent may be an available or a deleted repository. Only when neither
                // lookup finds it does the rename fail.
                RepositoryRow parentRepRow = GetRepositoryByName.ForAvailableRepository(
                    orgId, moduleParent, mStorageFiles);

                if (RepositoryRow.IsEmpty(ref parentRepRow))
                {
                    parentRepRow = GetRepositoryByName.ForDeletedRepository(
                        orgId, moduleParent, mStorageFiles);

                    if (RepositoryRow.IsEmpty(ref parentRepRow))
                    {
                        throw new CmException("PARENT_REPOSITORY_DOES_NOT_EXIST");
                    }
                }

                // Rejects moving a repository under itself or under any of its descendants, which
                // would create a cycle in the parent links.
                if (IsNewParentUnderRepo(repId, parentRepRow, repositoriesFile))
                {
                    throw new CmException(
                        "REP_CANNOT_BE_MOVED_INSIDE_ITSELF",
                        RepositoryQuery.GetRepositoryNameByRepId(
                            orgId, repId, mStorageFiles),
                        newName
                        );
                }

                newParentId = parentRepRow.Id;
                newParentDeprecatedModuleId = parentRepRow.DeprecatedModuleId;
            }

            LockedStorageFile repositoryNamesFile =
                mStorageFiles.GetRepositoryNamesFile(orgId);

            // A module that changes parent must stay within the same root repository. For example,
            // a module whose chain ends at root A may move to another parent under A, but moving
            // it under a parent rooted at B throws.
            if (RepositoryRow.HasParent(ref repo) && (repo.DeprecatedModuleId > 0) &&
                ((repo.ParentId != newParentId) ||
                 (repo.ParentDeprecatedModuleId != newParentDeprecatedModuleId)))
            {
                RepositoryRow currentRoot =
                    RepositoryQuery.GetRootRepositoryForRepId(repId, repositoriesFile);
                RepositoryRow newRoot =
                    RepositoryQuery.GetRootRepositoryForRepId(
                        new RepId(newParentId, newParentDeprecatedModuleId),
                        repositoriesFile);

                if ((currentRoot.Id != newRoot.Id) ||
                    (currentRoot.DeprecatedModuleId != newRoot.DeprecatedModuleId))
                {
                    throw new CmException("RENAME_MODULE_DIFFERENT_REP");
                }
            }

            // Gets the offset for the child name and throws if an Available repository under the
            // new parent already uses it. For deleted repositories the check is skipped and an
            // existing offset is returned as is.
            uint newNameOffset = GetNameOffsetCheckingDuplicate(
                    newName, repositoryName,
                    newParentId, newParentDeprecatedModuleId,
                    isDeletedRepository,
                    repositoryNamesFile, repositoriesFile);

            // A deleted repository gets only its parent and name offset rewritten on the rows
            // matching its id and current state. No Moved record is created and no
            // moved-repository cleanup runs.
            if (isDeletedRepository)
            {
                RepositoryState state = (RepositoryState)repo.State;
                RepositoryWriter.UpdateHierarchy(
                    new FindByRepositoryIdAndState(
                        repId.Id, repId.DeprecatedModuleId, state),
                    newParentId, newParentDeprecatedModuleId,
                    newNameOffset,
                    repositoriesFile);
                return;
            }

            // Moved-repository cleanup runs for the target name and parent before the row is
            // updated.
            RemoveMovedRepositories.ForNewRepositoryName(
                repo.Type,
                newNameOffset,
                newParentId,
                newParentDeprecatedModuleId,
                repositoriesFile);

            // When a project lands at the root, the cleanup is also called with the old name
            // offset, read before it is overwritten just below.
            if (RemoveMovedRepositories.IsRootProject(
                    repo.Type, newParentId, newParentDeprecatedModuleId))
            {
                RemoveMovedRepositories.ForNewMovedProjectOnRoot(
                    repo.NameOffset, repositoriesFile);
            }

            // The same timestamp is used for both the Moved record and the updated row, so the two
            // changes carry matching times.
            long timestamp = SystemDateTime.GetDateTime().Ticks;
            repo.NameOffset = newNameOffset;
            repo.TimeStamp = timestamp;
            repo.ParentId = newParentId;
            repo.ParentDeprecatedModuleId = newParentDeprecatedModuleId;

            // The Available row is marked Moved before the updated copy is written. The Moved
            // record therefore keeps the old name offset and parent, and the copy keeps the
            // Available state it was read with.
            RepositoryWriter.UpdateState(
                new FindByRepositoryIdAndState(
                    repId.Id, repId.DeprecatedModuleId,
                    RepositoryState.Available),
                RepositoryState.Moved,
                timestamp,
                repositoriesFile);

            RepositoryWriter.Write(ref repo, repositoriesFile);
        }

        /// <summary>
        /// Undeletes a repository. Its storage must exist either at the normal path or at the
        /// deleted path. Its id must not already be Available, and its name must not be in use by
        /// an Available repository. The metadata directory is moved back, the Deleted row is turned
        /// Available under the requested name, and the internal info and info files are rewritten.
        /// </summary>
        void IRepositoryStore.RestoreRepository(
            uint orgId,
            RepId repId,
            string repositoryName)
        {
            RegisterWritingActivity(
                orgId,
                mRegisterWritingActivity);

            if (!mStorageFiles.ExistsRepositoryStorage(orgId, repId) &&
                !mStorageFiles.ExistsDeletedRepositoryStorage(orgId, repId))
            {
                throw new Exception(
                    string.Format(
                        "The data for repository with ID '{0}' no longer exists on disk!",
                        repId));
            }

            IMemoryMappedStorageFile repositoriesFile =
                mStorageFiles.GetRepositoriesFile(orgId);

            // These checks only consider Available rows. The Deleted row for this id does not
            // count as a clash.
            CheckIfRepIdAlreadyExists(repId, repositoriesFile);
            CheckIfNameAlreadyExists(orgId, repositoryName, mStorageFiles);

            // Of the rows for this id, only one in the Deleted state is eligible; Moved records
            // with the same id are ignored.
            RepositoryRow row = RepositoryReader.ReadFirst(
                new FindByRepositoryIdAndState(
                    repId.Id,
                    repId.DeprecatedModuleId,
                    RepositoryState.Deleted),
                repositoriesFile);

            if (RepositoryRow.IsEmpty(ref row))
            {
                throw new Exception(
                    string.Format(
                        "Could not find repository with ID '{0}' among the deleted ones!",
                        repId));
            }

            LockedStorageFile repositoryNamesFile =
                mStorageFiles.GetRepositoryNamesFile(orgId);

            string existingRepName = NameReader.ReadName(
                row.NameOffset, repositoryNamesFile);

            // Names are stored as child names, so only the child part of the requested name is
            // compared. For example, restoring as parent/child matches a stored name of child.
            string savedChildName = Module.GetChildName(repositoryName);
            bool isNameDifferent = existingRepName != savedChildName;

            // The directory is moved back before any row changes. RestoreDeletedRepositoryStorage
            // does nothing when the storage is already at the normal path.
            RestoreDeletedRepositoryStorage(orgId, repId);

            long timestamp = SystemDateTime.GetDateTime().Ticks;

            // When the name differs, the old Deleted row is removed or kept as a Moved record, and
            // the updated row is written Available with the new name offset. When it matches, the
            // Deleted row simply becomes Available.
            if (isNameDifferent)
            {
                UpdateReactivatedRepoWithDifferentName(
                    repositoryName, savedChildName, timestamp, repId, ref row,
                    repositoryNamesFile, repositoriesFile);

                // The internal info file must record the new child name, not the one read from the
                // old row.
                existingRepName = savedChildName;
            }
            else
            {
                RepositoryWriter.UpdateState(
                    new FindByRepositoryIdAndState(
                        repId.Id,
                        repId.DeprecatedModuleId,
                        RepositoryState.Deleted),
                    RepositoryState.Available,
                    timestamp,
                    repositoriesFile);
            }

            // Keeps the repository's existing info data when its info file was written, and falls
            // back to new InfoData(2) otherwise.
            InfoData infoData = BuildAddedRepositoryInfo(
                orgId,
                repId,
                mStorageFiles);

            SaveRepositoryInternalInfo(
                orgId,
                repId,
                RepositoryRow.GetGuid(ref row),
                existingRepName,
                GetRepositorySeidId(
                    orgId, repId,
                    GetRespositoriesSeid(orgId, row.OwnerId, mSeidCache)),
                row.Type,
                infoData);

            // Moved-repository cleanup runs with the name offset and parent read from the Deleted
            // row, not with the new name offset.
            RemoveMovedRepositories.ForNewRepositoryName(
                row.Type,
                row.NameOffset,
                row.ParentId,
                row.ParentDeprecatedModuleId,
                repositoriesFile);

            mLog.InfoFormat(
                "Undeleted repository {0} with name {1}",
                repId, repositoryName);
        }

        /// <summary>
        /// Reattaches repository storage that already exists on disk to the catalog. It needs the
        /// metadata directory, no Available row with the same id, and no Available repository with
        /// the same name. A module-form name also needs its parent to be an Available repository.
        /// The GUID and type come from the saved internal info when present.
        /// </summary>
        void IRepositoryStore.AddRepositoryFromDb(
            uint orgId,
            RepId repId,
            string repositoryName,
            SEID owner)
        {
            RegisterWritingActivity(
                orgId,
                mRegisterWritingActivity);

            if (!mStorageFiles.ExistsRepositoryStorage(orgId, repId))
            {
                throw new Exception(
                    string.Format(
                        "Repository {0} doesn't exist", repId));
            }

            IMemoryMappedStorageFile repositoriesFile =
                mStorageFiles.GetRepositoriesFile(orgId);

            CheckIfRepIdAlreadyExists(repId, repositoriesFile);
            CheckIfNameAlreadyExists(orgId, repositoryName, mStorageFiles);

            string saveRepositoryName = repositoryName;
            RepId repParentId = RepId.Invalid;

            // The parent of a module is looked up only among Available repositories, unlike
            // RenameRepository, which also accepts deleted ones.
            if (Module.IsModule(repositoryName))
            {
                Module module = Module.FromString(repositoryName);

                RepositoryRow parentRepRow = GetRepositoryByName.ForAvailableRepository(
                    orgId, module.GetParentRepo(), mStorageFiles);

                if (RepositoryRow.IsEmpty(ref parentRepRow))
                {
                    throw new Exception(
                        string.Format(
                            "Unable to find parent repository {0}. Repository {1} cannot be added.",
                            module.GetParentRepo(), repositoryName));
                }

                saveRepositoryName = module.ModuleName;
                repParentId = new RepId(
                    parentRepRow.Id, parentRepRow.DeprecatedModuleId);
            }

            // The storage is upgraded and its users registered before its internal info is read
            // and rewritten.
            mUpgradeManager.UpgradeRepository(repId);

            mSeidActivator.AddUsersFromReconnectedRepo(orgId, repId);

            RepositoryInternalInfoRow savedInfo = RepositoryInternalInfoReader.Read(
                mStorageFiles.GetRepositoryInternalInfoFile(orgId, repId));

            // When no internal info was saved, a new GUID is generated and the type defaults to
            // Branch. Otherwise both are taken from the saved row.
            Guid guid = RepositoryInternalInfoRow.IsEmpty(ref savedInfo) ?
                Guid.NewGuid() : savedInfo.Guid;

            byte type = RepositoryInternalInfoRow.IsEmpty(ref savedInfo) ?
                    (byte)RepositoryType.Branch : savedInfo.Type;

            InfoData info = BuildAddedRepositoryInfo(
                orgId, repId, mStorageFiles);

            uint repNameOffset = GetNameOffset(
                saveRepositoryName,
                mStorageFiles.GetRepositoryNamesFile(orgId));

            SaveRepositoryInternalInfo(
                orgId,
                repId,
                guid,
                saveRepositoryName,
                GetRepositorySeidId(orgId, repId, owner),
                type,
                info);

            // Built like RegisterNewRepository's row: the timestamp is now, the owner is the
            // repositories-level seid, and the parent is RepId.Invalid for a plain name.
            RepositoryRow row = new RepositoryRow(
                repId.Id,
                repId.DeprecatedModuleId,
                guid,
                SystemDateTime.GetDateTime().Ticks,
                repParentId.Id,
                repParentId.DeprecatedModuleId,
                GetRepositoriesSeidId(orgId, owner),
                GetNameOffset(
                    saveRepositoryName,
                    mStorageFiles.GetRepositoryNamesFile(orgId)),
                type,
                0);

            RepositoryWriter.Write(ref row, repositoriesFile);

            RemoveMovedRepositories.ForNewRepositoryName(
                type,
                repNameOffset,
                repParentId.Id,
                repParentId.DeprecatedModuleId,
                repositoriesFile);
        }

        /// <summary>
        /// Removes a repository together with every Available repository inside it. The ids are
        /// collected into a set first, so the requested id is handled once even if the inner query
        /// also returns it. Moved records whose parents are being removed are adjusted before
        /// anything else changes. The return value tells the caller whether data was removed or
        /// kept as Deleted.
        /// </summary>
        RemoveRepositoryAction IRepositoryStore.RemoveRepository(
            uint orgId,
            RepId repId)
        {
            IMemoryMappedStorageFile repositoriesFile =
                mStorageFiles.GetRepositoriesFile(orgId);
            RepositoryTypeCache.Cache repTypesCache = mRepositoryTypeCache.Get(orgId);

            // Remove also branches under the repository
            List<RepId> branchRepIds = RepositoryQuery.GetAvailableRepIdsInsideRepId(
                    repId, repositoriesFile);
            // The set is used by every later step, so duplicate ids from the query never cause
            // double work.
            HashSet<RepId> repIdsToRemove = new HashSet<RepId>(branchRepIds);
            repIdsToRemove.Add(repId);

            // Must run before rows change state: it looks up Available and Moved rows by id, and
            // those states would no longer match once the rows are removed or marked Deleted.
            AddNeededMovedDeletedParents(
                repIdsToRemove,
                repositoriesFile);

            RemoveMovedRepositories.ForRemovedDeletedRepositories(
                repIdsToRemove,
                repositoriesFile);

            // Without the deleted-repositories option, the Available rows are removed, and for
            // each id the workspace shares, type cache entry, cache container and read and write
            // cache folders are deleted. The metadata directory is not moved.
            if (!mUseDeletedReposFile)
            {
                RepositoryWriter.Remove(
                    new FindByRepositoryIdsAndState(
                        repIdsToRemove, RepositoryState.Available),
                    repositoriesFile);

                foreach (RepId removedRepId in repIdsToRemove)
                {
                    WorkspaceStore.DeleteWorkspaceSharesForDeletedRepository(
                        orgId, removedRepId, mStorageFiles);

                    repTypesCache.Remove(removedRepId);
                    mCachesContainer.RemoveRepositoryContainer(
                        orgId, removedRepId);

                    DeleteRepositoryCacheFolder.Delete(orgId, removedRepId, mReadCachePath);
                    DeleteRepositoryCacheFolder.Delete(orgId, removedRepId, mWriteCachePath);
                }

                mSeidActivator.Clear(orgId);

                return RemoveRepositoryAction.HardDelete;
            }

            // Soft delete: every Available row in the set is marked Deleted with one timestamp.
            // Each metadata directory is then moved to its deleted path so RestoreRepository can
            // bring it back.
            RepositoryWriter.UpdateState(
                new FindByRepositoryIdsAndState(
                    repIdsToRemove, RepositoryState.Available),
                RepositoryState.Deleted,
                SystemDateTime.GetDateTime().Ticks,
                repositoriesFile);

            foreach (RepId removedRepId in repIdsToRemove)
            {
                // This field may be null, in which case there is no writing activity to clean.
                if (mRegisterWritingActivity != null)
                    mRegisterWritingActivity.Clean(
                        orgId, removedRepId);

                // With 10 retries 10 ms apart, the move waits at most about 100 ms before giving
                // up with a logged error. Removal still returns SoftDelete when the move fails.
                RenameDeletedRepositoryStorageWithRetries(
                    orgId, removedRepId,
                    MAX_MOVE_RETRIES,
                    MOVE_RETRY_INTERVAL);

                mCachesContainer.RemoveRepositoryContainer(
                    orgId, removedRepId);
                repTypesCache.Remove(removedRepId);
            }

            mSeidActivator.Clear(orgId);

            return RemoveRepositoryAction.SoftDelete;
        }

        /// <summary>
        /// Permanently removes a repository and every Available repository inside it. Rows in any
        /// state for those ids are deleted, and then each repository's stored data is erased.
        /// </summary>
        void IRepositoryStore.EraseJetRepository(
            uint orgId,
            RepId repId)
        {
            IMemoryMappedStorageFile repositoriesFile =
                mStorageFiles.GetRepositoriesFile(orgId);
            
            // The child ids are collected before the rows are removed, because the query reads the
            // repositories file and could not find them afterwards.
            List<RepId> branchRepIds = RepositoryQuery.GetAvailableRepIdsInsideRepId(
                    repId, repositoriesFile);

            HashSet<RepId> repIdsToRemove = 
                new HashSet<RepId>(branchRepIds);

            repIdsToRemove.Add(repId);

            RepositoryWriter.Remove(
                new FindByRepositoryIdsAndAnyState(repIdsToRemove),
                repositoriesFile);

            mSeidActivator.Clear(orgId);

            var repTypesCache = mRepositoryTypeCache.Get(orgId);

            EraseRepository.EraseUnreachableRepo(
                orgId, repId,
                mShareFolder,
                mReadCachePath,
                mWriteCachePath,
                mStorageFiles,
                mDeleteRepositoryBlobs);

            // The type cache entry is dropped after each repository is erased. Nested ids are
            // erased in the order the query returned them.
            repTypesCache.Remove(repId);

            foreach (RepId branchRepId in branchRepIds)
            {
                EraseRepository.EraseUnreachableRepo(
                    orgId, branchRepId,
                    mShareFolder,
                    mReadCachePath,
                    mWriteCachePath,
                    mStorageFiles,
                    mDeleteRepositoryBlobs);

                repTypesCache.Remove(branchRepId);
            }
        }

        /// <summary>
        /// Throws REP_ALREADY_EXISTS, with the full server name, when an Available repository is
        /// found for the name. Deleted and Moved rows with that name are not counted.
        /// </summary>
        private static void CheckIfNameAlreadyExists(uint orgId, string repositoryName, StorageFiles storageFiles)
        {
            RepositoryRow row = GetRepositoryByName.ForAvailableRepository(
                orgId,
                repositoryName,
                storageFiles);

            if (RepositoryRow.IsEmpty(ref row))
                return;

            throw new CmException(
                "REP_ALREADY_EXISTS",
                repositoryName,
                ServerSettings.Get().GetFullServer());
        }

        /// <summary>
        /// Moves a repository's earliest recorded time back to timestamp. The changesets and
        /// branches files use field offset 28 and the items file uses 24. A stored value is only
        /// ever lowered, never raised. Afterwards the cached tree of changeset 0 is cleaned.
        /// </summary>
        void IRepositoryStore.ResetRepositoryDate(
            uint orgId,
            RepId repId,
            DateTime timestamp)
        {
            UpdateFirstTimestamp(timestamp, 28,
                mStorageFiles.GetRepositoryChangesetsFile(orgId, repId));

            UpdateFirstTimestamp(timestamp, 28,
                mStorageFiles.GetRepositoryBranchesFile(orgId, repId));

            UpdateFirstTimestamp(timestamp, 24,
                mStorageFiles.GetRepositoryItemsFile(orgId, repId));

            ClearCsetZeroCachedTree(
                orgId, repId, mTreeCache);
        }

        /// <summary>
        /// Finds Moved or MovedDeletedParent rows that are not being removed themselves but whose
        /// parent is. It then marks the parent chain above them MovedDeletedParent, following the
        /// chain only while each parent is also in the removal set. For example, removing A while a
        /// Moved row M points to A marks A's Available or Moved row, and then A's parent if that is
        /// also being removed.
        /// </summary>
        static private void AddNeededMovedDeletedParents(
            HashSet<RepId> repIdsToRemove,
            IMemoryMappedStorageFile repositoriesFile)
        {
            List<RepositoryRow> storedRepositories = RepositoryReader.Read(
                new FindByRepositoryParentIdsAndStates(
                    repIdsToRemove,
                    new HashSet<byte>() { (byte)RepositoryState.Moved, (byte)RepositoryState.MovedDeletedParent }),
                repositoriesFile);

            HashSet<RepId> missingRootsToSearch =
                new HashSet<RepId>(storedRepositories.Count);

            // Rows without a parent, and rows whose own id is being removed, are skipped. Only
            // rows outside the removal set contribute parents to search.
            for (int i = 0; i < storedRepositories.Count; ++i)
            {
                RepositoryRow currentRow = storedRepositories[i];

                if (!RepositoryRow.HasParent(ref currentRow))
                    continue;

                if (repIdsToRemove.Contains(
                    new RepId(currentRow.Id, currentRow.DeprecatedModuleId)))
                    continue;

                missingRootsToSearch.Add(new RepId(
                    currentRow.ParentId,
                    currentRow.ParentDeprecatedModuleId));
            }

            if (missingRootsToSearch.Count == 0)
                return;

            long timestamp = SystemDateTime.GetDateTime().Ticks;
            HashSet<RepId> visitedReps = new HashSet<RepId>();
            List<RepositoryRow> reposToUpdate = new List<RepositoryRow>();

            HashSet<byte> validState = new HashSet<byte>() {
                    (byte)RepositoryState.Available, (byte)RepositoryState.Moved };

            // Breadth-first walk. Each round reads the current ids in Available or Moved state,
            // marks those rows, and queues their parents. The loop ends when no parents are queued
            // or a round reads nothing.
            while (missingRootsToSearch.Count > 0)
            {
                storedRepositories = RepositoryReader.Read(
                    new FindByRepositoryIdsAndStates(
                        missingRootsToSearch, validState),
                    repositoriesFile);

                if (storedRepositories.Count == 0)
                    break;

                // Recording the ids of this round as visited keeps a parent cycle from looping
                // forever.
                visitedReps.UnionWith(missingRootsToSearch);
                missingRootsToSearch.Clear();

                for (int i = 0; i < storedRepositories.Count; ++i)
                {
                    RepositoryRow currentRow = storedRepositories[i];

                    // Every marked row shares one timestamp, and all changes are written together
                    // at the end in a single WriteRepositories call.
                    currentRow.State = (byte)RepositoryState.MovedDeletedParent;
                    currentRow.TimeStamp = timestamp;
                    reposToUpdate.Add(currentRow);

                    if (!RepositoryRow.HasParent(ref currentRow))
                        continue;

                    RepId repId = new RepId(
                        currentRow.ParentId,
                        currentRow.ParentDeprecatedModuleId);

                    if (!repIdsToRemove.Contains(repId))
                        continue;

                    if (visitedReps.Contains(repId))
                        continue;

                    missingRootsToSearch.Add(repId);
                }
            }

            if (reposToUpdate.Count == 0)
                return;

            RepositoryWriter.WriteRepositories(
                reposToUpdate, repositoriesFile);
        }

        /// <summary>
        /// Throws only when an Available row with the same id exists. Deleted or Moved rows with
        /// that id are allowed through, which restore relies on.
        /// </summary>
        private static void CheckIfRepIdAlreadyExists(
            RepId repId,
            IMemoryMappedStorageFile repositoriesFile)
        {
            RepositoryRow row = RepositoryReader.ReadFirst(
                new FindByRepositoryIdAndState(
                    repId.Id,
                    repId.DeprecatedModuleId,
                    RepositoryState.Available),
                repositoriesFile);

            if (RepositoryRow.IsEmpty(ref row))
                return;

            throw new Exception(
                string.Format(
                    "A repository with the same id ({0}) already exists!",
                    repId));
        }

        /// <summary>
        /// Existence is tested by the repositories directory alone, without the info file check
        /// used by CreateRepositoriesData.
        /// </summary>
        bool IRepositoryStore.RepositoriesDatabaseExists(uint orgId)
        {
            return IsStorageCreated(orgId, mStorageFiles.Paths);
        }

        /// <summary>
        /// Returns the seid id of the owner in the repository's own seid store, creating it when
        /// missing. A fresh SeidStore is built on each call over the shared caches and the
        /// per-organization creation lock.
        /// </summary>
        int GetRepositorySeidId(
            uint orgId,
            RepId repId,
            SEID owner)
        {
            SeidStore store = new SeidStore(
                mSequences, mStorageFiles, mSeidCache, mSeidActivator, mSeidCreationLock);

            return store.GetOrCreateSeid(
                orgId, repId, owner, UserCreationControl.Active.Force);
        }

        /// <summary>
        /// Same as GetRepositorySeidId, but for the repositories-level seid store, whose ids are
        /// kept in repository rows.
        /// </summary>
        int GetRepositoriesSeidId(
            uint orgId,
            SEID owner)
        {
            SeidStore store = new SeidStore(
                mSequences, mStorageFiles, mSeidCache, mSeidActivator, mSeidCreationLock);

            return store.GetOrCreateRepositoriesSeid(
                orgId, owner, UserCreationControl.Active.Force);
        }

        /// <summary>
        /// Looks up the SEID for a repositories-level owner id in the cache. The boolean result of
        /// TryGetDirect is not checked, so the out value is returned whatever the lookup gave.
        /// </summary>
        static private SEID GetRespositoriesSeid(
            uint orgId,
            int ownerId,
            SeidCache seidCache)
        {
            seidCache.GetRepositoriesCache(orgId).TryGetDirect(
                ownerId,
                out SEID seid);

            return seid;
        }

        /// <summary>
        /// Draws the next repositories object id from the sequence until it gets one with no
        /// metadata directory. For example, if the sequence returns 7 and a directory for 7 already
        /// exists, the next value is tried.
        /// </summary>
        RepId GetNewRepId(uint orgId)
        {
            RepId result;

            do
            {
                result = new RepId((uint)mSequences.GetNextRepositoriesObjectId());
            }
            while (ExistsRepositoryStorage(orgId, result));

            return result;
        }

        bool ExistsRepositoryStorage(
            uint orgId,
            RepId repId)
        {
            return System.IO.Directory.Exists(
                mStorageFiles.Paths.GetRepositoryBaseMetadataPath(
                    orgId, repId));
        }

        /// <summary>
        /// Moves the deleted metadata directory back to the normal path. It returns quietly when no
        /// deleted directory exists, which allows restore when the storage never left its normal
        /// place.
        /// </summary>
        void RestoreDeletedRepositoryStorage(
            uint orgId, RepId repId)
        {
            string repDeletedMetadataPath =
                mStorageFiles.Paths.GetDeletedRepositoryBaseMetadataPath(
                    orgId, repId);

            DirectoryInfo repMetadataPathInfo = new DirectoryInfo(repDeletedMetadataPath);

            if (!repMetadataPathInfo.Exists)
                return;

            string repMetadataPath =
                mStorageFiles.Paths.GetRepositoryBaseMetadataPath(
                    orgId, repId);

            repMetadataPathInfo.MoveTo(repMetadataPath);
        }

        /// <summary>
        /// Closes every open storage file under the repository's metadata directory and then moves
        /// the directory to its deleted path. Any exception from either step waits retryInterval
        /// milliseconds and tries again. After maxRetries failures it logs an error instead of
        /// throwing.
        /// </summary>
        void RenameDeletedRepositoryStorageWithRetries(
            uint orgId, RepId repId, int maxRetries, int retryInterval)
        {
            string repMetadataPath =
                mStorageFiles.Paths.GetRepositoryBaseMetadataPath(
                    orgId, repId);

            DirectoryInfo repMetadataPathInfo = new DirectoryInfo(repMetadataPath);

            string repDeletedMetadataPath =
                mStorageFiles.Paths.GetDeletedRepositoryBaseMetadataPath(
                    orgId, repId);

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    // Files are closed inside each attempt, because files opened again after a
                    // failure would still hold the directory.
                    mStorageFiles.CloseAllFilesInDirectory(repMetadataPath);
                    repMetadataPathInfo.MoveTo(repDeletedMetadataPath);
                }
                catch
                {
                    Thread.Sleep(retryInterval);
                    continue;
                }

                return;
            }

            mLog.ErrorFormat(
                "Could not rename deleted repository {0} (orgId: {1}) " +
                "after {2} retries", repId, orgId, maxRetries);
        }

        /// <summary>
        /// Creates each repositories-level file for the organization, passing the numeric second
        /// argument straight to Create. The repositories object id file has no organization in its
        /// path. It is initialized to 1 only when absent, so an existing id sequence is kept.
        /// </summary>
        static void CreateRepositoriesContents(
            uint orgId,
            StorageFilePaths storageFilePaths)
        {
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoriesFile(orgId),
                3);

            LockedStorageFile.Create(
                storageFilePaths.GetRepositoryNamesFile(orgId),
                1);

            LockedStorageFile.Create(
                storageFilePaths.GetRepositoriesSeidFile(orgId),
                1);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoriesAclFile(orgId),
                1);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoriesAclEntryFile(orgId),
                1);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetRepositoriesAclInheritanceEntryFile(orgId),
                1);

            LockedStorageFile.Create(
                storageFilePaths.GetRepositoriesInfoFile(orgId),
                1);

            LockedStorageFile.Create(
                storageFilePaths.GetRepositoriesTriggersFile(orgId),
                2);

            string repObjectIdPath = storageFilePaths.GetRepositoriesObjectIdFile();

            if (System.IO.File.Exists(repObjectIdPath))
                return;

            InitValueInIdFile(repObjectIdPath, 1);
        }

        /// <summary>
        /// Writes the initial value of each per-repository id file. Project repositories stop after
        /// the object and ACL id files and get no changeset or shelve id files.
        /// </summary>
        static void InitializeRepositorySequences(
            uint orgId,
            RepId repId,
            RepositoryType repositoryType,
            StorageFilePaths storageFilePaths)
        {
            InitValueInIdFile(
                storageFilePaths.GetRepositoryObjectIdFile(orgId, repId),
                1);

            InitValueInIdFile(
                storageFilePaths.GetRepositoryAclIdFile(orgId, repId), 0);

            if (repositoryType == RepositoryType.Project)
                return;

            InitValueInIdFile(
                storageFilePaths.GetRepositoryChangesetIdFile(orgId, repId), 0);

            InitValueInIdFile(
                storageFilePaths.GetRepositoryShelveIdFile(orgId, repId),
                -2);
        }

        /// <summary>
        /// Creates the file with the numeric second argument of 1 and writes the value as a single
        /// 32-bit integer.
        /// </summary>
        static void InitValueInIdFile(
            string path,
            int value)
        {
            LockedStorageFile.CreateWithContent(
                path,
                1,
                (PlasticBinaryWriter writer) =>
                {
                    writer.WriteInt32(value);
                });
        }

        /// <summary>
        /// Writes the internal info file and then the repository's info file. The given InfoData
        /// has its OwnerId set in place, so the caller's object is changed too.
        /// </summary>
        void SaveRepositoryInternalInfo(
            uint orgId,
            RepId repId,
            Guid repGuid,
            string name,
            int ownerId,
            byte type,
            InfoData infoData)
        {
            LockedStorageFile repIdFile =
                mStorageFiles.GetRepositoryInternalInfoFile(orgId, repId);

            RepositoryInternalInfoWriter.Write(
                repId.Id, repId.DeprecatedModuleId,
                ownerId, repGuid, type, name, repIdFile);

            infoData.OwnerId = ownerId;

            InfoFileSerializer.Write(
                infoData,
                mStorageFiles.GetRepositoryInfoFile(orgId, repId));
        }

        /// <summary>
        /// A storage counts as created when the organization's repositories directory exists,
        /// whether or not its files are complete.
        /// </summary>
        bool IsStorageCreated(uint orgId, StorageFilePaths storageFilePaths)
        {
            return System.IO.Directory.Exists(
                storageFilePaths.GetRepositoriesDirectory(orgId));
        }

        /// <summary>
        /// Seeds the repositories-level permissions. It writes one seid row with id 0 for the
        /// everybody SEID, one ACL with id 0 and CreatorId -1, and one ACL entry for that seid
        /// granting every permission and denying or overriding none.
        /// </summary>
        static void WritePermissions(
            uint orgId, StorageFiles storageFiles)
        {
            SeidRow newSeid = new(
                0,
                SEIDConsts.EVERYBODY_SEID.Data,
                SEIDConsts.EVERYBODY_SEID.IsGroup,
                true);

            SeidWriter.Write(
                newSeid,
                storageFiles.GetRepositoriesSeidFile(orgId));

            AclRow newAcl = new() { Id = 0, CreatorId = -1 };

            AclWriter.Write(
                ref newAcl, storageFiles.GetRepositoriesAclFile(orgId));

            AclEntry entry = new();

            entry.Perm.Granted = Permissions.ALL_PERMISSIONS;
            entry.Perm.Denied = Permissions.NO_PERMISSIONS;
            entry.Perm.OverrideGranted = Permissions.NO_PERMISSIONS;
            entry.Perm.OverrideDenied = Permissions.NO_PERMISSIONS;

            AclEntryWriter.Write(
                0, 0, new AclEntry[] { entry }, new int[] { 0 },
                storageFiles.GetRepositoriesAclEntryFile(orgId));
        }

        /// <summary>
        /// Returns the repository's existing info data when its info file was written. Otherwise it
        /// returns new InfoData(2), matching CreateRepository.
        /// </summary>
        static InfoData BuildAddedRepositoryInfo(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            LockedStorageFile repInfoFile = storageFiles.GetRepositoryInfoFile(orgId, repId);

            if (!InfoFileSerializer.IsInfoWritten(repInfoFile))
                return new InfoData(2);

            return InfoFileSerializer.Read(repInfoFile);
        }

        /// <summary>
        /// Reads a long at byte fieldOffset + 10 from the mapped start of the file; for example, an
        /// offset of 28 reads bytes 38 to 45. The new ticks are written only when they are earlier
        /// than the stored value. The edit pointer is released in finally, even if the access
        /// throws.
        /// </summary>
        static unsafe void UpdateFirstTimestamp(
            DateTime timestamp,
            int fieldOffset,
            IMemoryMappedStorageFile file)
        {
            byte* pointer = file.AcquireEditPointer();
            try
            {
                long* pFirstTimestamp =
                       (long*)(pointer + fieldOffset + 10);

                if (*pFirstTimestamp > timestamp.Ticks)
                {
                    *pFirstTimestamp = timestamp.Ticks;
                }
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Does nothing when the repository has no tree cache to update or no cached root revision
        /// for changeset 0. Otherwise it cleans that changeset's cached tree.
        /// </summary>
        static void ClearCsetZeroCachedTree(
            uint orgId, RepId repId, TreeCache mTreeCache)
        {
            if (!mTreeCache.TryGetRepositoryTreeCacheToUpdate(
                    orgId,
                    repId,
                    out RepositoryTreeCache mCurrentRepositoryCache))
                return;

            if (!mCurrentRepositoryCache.TryGetChangesetRootRevision(
                    0, out int rootRevisionCset0))
                return;

            mCurrentRepositoryCache.CleanChangeset(0, rootRevisionCset0);
        }

        /// <summary>
        /// A null registerWritingActivity means no tracking is configured, so the call is skipped.
        /// </summary>
        static void RegisterWritingActivity(
            uint orgId,
            RegisterWritingActivity registerWritingActivity)
        {
            if (registerWritingActivity == null)
                return;

            registerWritingActivity.ForRepositories(orgId);
        }

        /// <summary>
        /// Used by restore when the requested name differs from the deleted row's name. The new
        /// child name is checked against Available repositories under the same parent. The old
        /// Deleted row is removed if another Available, Moved or MovedDeletedParent row already
        /// carries the old name at that parent; otherwise it becomes a Moved record. The row copy
        /// is then written as Available with the new name offset.
        /// </summary>
        static void UpdateReactivatedRepoWithDifferentName(
            string repositoryName,
            string childName,
            long timestamp,
            RepId repId,
            ref RepositoryRow deletedRepo,
            LockedStorageFile repositoryNamesFile,
            IMemoryMappedStorageFile repositoriesFile)
        {
            // skipNameCheck is false here, so a restore under a name already used by an Available
            // sibling throws REP_ALREADY_EXISTS.
            uint repNameOffset = GetNameOffsetCheckingDuplicate(
                repositoryName, childName, deletedRepo.ParentId,
                deletedRepo.ParentDeprecatedModuleId, false,
                repositoryNamesFile, repositoriesFile);

            RepositoryRow movedTo = RepositoryReader.ReadFirst(
                new FindByRepositoryNameOffsetParentAndStates(
                    deletedRepo.NameOffset,
                    deletedRepo.ParentId,
                    deletedRepo.ParentDeprecatedModuleId,
                    RepositoryState.Available,
                    RepositoryState.Moved,
                    RepositoryState.MovedDeletedParent), repositoriesFile);

            IFindCondition<RepositoryRow> findCondition =
                new FindByRepositoryIdAndState(
                    repId.Id, repId.DeprecatedModuleId, RepositoryState.Deleted);

            if (!RepositoryRow.IsEmpty(ref movedTo))
            {
                RepositoryWriter.Remove(findCondition, repositoriesFile);
            }
            else
            {
                RepositoryWriter.UpdateState(
                    findCondition, RepositoryState.Moved, timestamp, repositoriesFile);
            }

            deletedRepo.NameOffset = repNameOffset;
            deletedRepo.State = (byte)RepositoryState.Available;
            deletedRepo.TimeStamp = timestamp;

            RepositoryWriter.Write(ref deletedRepo, repositoriesFile);
        }

        /// <summary>
        /// FindNameOffset returns -1 when the name is not stored. In that case the name is appended
        /// and the offset returned by NameWriter.Write is used, so each distinct string gets one
        /// offset.
        /// </summary>
        static uint GetNameOffset(string name, LockedStorageFile namesFile)
        {
            long offset = NameReader.FindNameOffset(name, namesFile);

            if (offset != -1)
            {
                return (uint)offset;
            }

            return (uint)NameWriter.Write(name, namesFile);
        }

        /// <summary>
        /// A name not yet in the file is written and returned without a conflict check, because no
        /// row can reference a new offset. With skipNameCheck the existing offset is returned as
        /// is. Otherwise an Available row with that offset under the same parent raises
        /// REP_ALREADY_EXISTS, naming fullName.
        /// </summary>
        static uint GetNameOffsetCheckingDuplicate(
            string fullName,
            string childName,
            uint parentId,
            uint parentDeprecatedModuleId,
            bool skipNameCheck,
            LockedStorageFile repositoryNamesFile,
            IMemoryMappedStorageFile repositoriesFile)
        {
            long offset = NameReader.FindNameOffset(childName, repositoryNamesFile);

            if (offset == -1)
            {
                return (uint)NameWriter.Write(childName, repositoryNamesFile);
            }

            if (skipNameCheck)
            {
                return (uint)offset;
            }

            RepositoryRow conflictedRepo = RepositoryReader.ReadFirst(
                    new FindByRepositoryNameOffsetParentAndState(
                        (uint)offset,
                        parentId,
                        parentDeprecatedModuleId,
                        RepositoryState.Available),
                    repositoriesFile);

            if (!RepositoryRow.IsEmpty(ref conflictedRepo))
            {
                throw new CmException(
                    "REP_ALREADY_EXISTS",
                    fullName,
                    ServerSettings.Get().GetFullServer());
            }

            return (uint)offset;
        }

        /// <summary>
        /// Creates the purge files for the organization, passing the second argument straight to
        /// each Create call.
        /// </summary>
        static void CreatePurgeStorage(
            uint orgId,
            StorageFilePaths storageFilePaths)
        {
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetPurgesFile(orgId),
                1);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetPurgeFileTypesFile(orgId),
                1);

            MemoryMappedStorageFile.Create(
                storageFilePaths.GetPurgeRevisionsFile(orgId),
                1);

            LockedStorageFile.Create(
                storageFilePaths.GetPurgeExtensionsFile(orgId),
                1);

            LockedStorageFile.Create(
                storageFilePaths.GetPurgePathsFile(orgId),
                1);
        }

        /// <summary>
        /// Creates the workspace share files and their names file for the organization.
        /// </summary>
        static void CreateWorkspaceStorage(
            uint orgId,
            StorageFilePaths storageFilePaths)
        {
            MemoryMappedStorageFile.Create(
                storageFilePaths.GetWorkspaceSharesFile(orgId),
                1);

            LockedStorageFile.Create(
                storageFilePaths.GetWorkspaceShareNamesFile(orgId),
                1);
        }

        /// <summary>
        /// Walks upward from the new parent through Available or Deleted rows and returns true when
        /// it reaches repId. For example, moving R under P, where P's parent is R, returns true.
        /// The walk returns false at a row without a parent, or when a parent row cannot be found
        /// in either state.
        /// </summary>
        static bool IsNewParentUnderRepo(
            RepId repId,
            RepositoryRow newParent,
            IMemoryMappedStorageFile repositoriesFile)
        {
            if ((newParent.Id == repId.Id) &&
                (newParent.DeprecatedModuleId == repId.DeprecatedModuleId))
            {
                return true;
            }

            while (RepositoryRow.HasParent(ref newParent))
            {
                newParent = RepositoryReader.ReadFirst(
                        new FindByRepositoryIdAndStates(
                            newParent.ParentId,
                            newParent.ParentDeprecatedModuleId,
                            RepositoryState.Available,
                            RepositoryState.Deleted),
                        repositoriesFile);

                if (RepositoryRow.IsEmpty(ref newParent))
                {
                    return false;
                }

                if ((newParent.Id == repId.Id) &&
                    (newParent.DeprecatedModuleId == repId.DeprecatedModuleId))
                {
                    return true;
                }
            }

            return false;
        }

        readonly StorageFiles mStorageFiles;
        readonly ISequences mSequences;
        readonly SeidCache mSeidCache;
        readonly TreeCache mTreeCache;
        readonly CachesContainer mCachesContainer;
        readonly SeidActivator mSeidActivator;
        readonly ILockPerOrganization mSeidCreationLock;
        readonly UpgradeManager mUpgradeManager;
        readonly RegisterWritingActivity mRegisterWritingActivity;
        readonly ShareFolder mShareFolder;
        /// <summary>
        /// When true, RemoveRepository marks rows Deleted and moves storage aside. When false, it
        /// removes rows and caches outright.
        /// </summary>
        readonly bool mUseDeletedReposFile;
        readonly Cloud.IDeleteRepositoryBlobs mDeleteRepositoryBlobs;
        readonly RepositoryTypeCache mRepositoryTypeCache;
        readonly string mReadCachePath;
        readonly string mWriteCachePath;

        /// <summary>
        /// Used by RemoveRepository's soft delete: at most 10 move attempts, with a 10 millisecond
        /// sleep after each failed one.
        /// </summary>
        const int MAX_MOVE_RETRIES = 10;
        const int MOVE_RETRY_INTERVAL = 10;

        /// <summary>
        /// One static logger for the store, named datalayerfs, used for initialization, restore and
        /// failed-move messages.
        /// </summary>
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
