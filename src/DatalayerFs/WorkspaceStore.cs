/*
 * Persists workspace-related records for an organization and its repositories: workspace shares,
 * UVCS connections with or without a metadata set, Git connections, Git LFS revision ids and UVCS
 * blob mappings, each in files obtained from StorageFiles. Most write methods first register
 * writing activity, at repository level or at the organization's repositories level, when a
 * registrar was supplied, and only then touch the files. Names, paths and server strings are not
 * stored inline: GetStringOffset stores each distinct string once in a names file, and rows keep
 * its offset. Metadata sets are written into a connection folder, and UpdateUvcsConnectionMetadata
 * builds the new set in a temporary folder under a per-connection lock before committing it. The
 * in-memory caches for LFS revisions and blob mappings are updated together with their files.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Storage;
using Codice.Utils;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Serializers.Workspaces;
using DatalayerFs.Serializers.Workspaces.GitConnection;
using DatalayerFs.Serializers.Workspaces.UvcsConnection;
using DatalayerFs.WorkspaceRetention;
using DatalayerFs.WritingActivity;

namespace DatalayerFs
{
    /// <summary>
    /// The interface is implemented explicitly, so these operations can only be called through an
    /// IWorkspaceStore reference; only the two static helpers and the constructor are reachable on
    /// the class itself.
    /// </summary>
    internal class WorkspaceStore : IWorkspaceStore
    {
        /// <summary>
        /// Builds a private SeidStore from sequences, storageFiles, seidCache, seidActivator and
        /// seidCreationLock; of those arguments only storageFiles and seidCache are kept in fields.
        /// registerWritingActivity and workspaceRetentionScheduler may be null, and every method
        /// that uses them checks for null first.
        /// </summary>
        internal WorkspaceStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock,
            RegisterWritingActivity registerWritingActivity,
            UvcsConnectionLock uvcsConnectionLock,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            WorkspaceRetentionScheduler workspaceRetentionScheduler,
            IActiveAlertTopic activeAlertTopic)
        {
            mStorageFiles = storageFiles;
            mRegisterWritingActivity = registerWritingActivity;
            mUvcsConnectionLock = uvcsConnectionLock;
            mActiveAlertTopic = activeAlertTopic;

            mSeidCache = seidCache;
            mGetWorkspaceUvcsBlobMappingCache = getWorkspaceUvcsBlobMappingCache;
            mGetWorkspaceGitLfsRevisionsCache = getWorkspaceGitLfsRevisionsCache;
            mWorkspaceRetentionScheduler = workspaceRetentionScheduler;
            mSeidStore = new SeidStore(
                sequences, storageFiles, seidCache, seidActivator, seidCreationLock);
        }

        /// <summary>
        /// Static so it can run without a store instance. It returns without touching any file when
        /// workspaces are disabled in the server configuration; otherwise it removes every share
        /// row matching repId from the organization's shares file. Unlike DeleteWorkspaceShares, it
        /// registers no writing activity.
        /// </summary>
        internal static void DeleteWorkspaceSharesForDeletedRepository(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            ServerConf serverConf = ServerConf.Get();

            if (!serverConf.AreWorkspacesEnabled())
                return;

            WorkspaceShareWriter.Delete(
                new FindWorkspaceShareByRepId(repId),
                storageFiles.GetWorkspaceSharesFile(orgId));
        }

        /// <summary>
        /// Activity is registered at the organization's repositories level rather than for repId,
        /// matching the shares file being per organization. The user's id is created if unknown
        /// (Force), unlike DeleteWorkspaceShare, which requires an existing id.
        /// </summary>
        void IWorkspaceStore.SaveWorkspaceShare(uint orgId, RepId repId, string name, SEID user)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.ForRepositories(orgId);
            }

            int userId = mSeidStore.GetOrCreateRepositoriesSeid(
                orgId, user, UserCreationControl.Active.Force);

            long nameOffset = GetStringOffset(name, mStorageFiles.GetWorkspaceShareNamesFile(orgId));

            // The name offset is stored narrowed to uint in the share row.
            WorkspaceShareWriter.Write(
                repId, userId, (uint)nameOffset, mStorageFiles.GetWorkspaceSharesFile(orgId));
        }

        void IWorkspaceStore.DeleteWorkspaceShares(uint orgId, RepId repId)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.ForRepositories(orgId);
            }

            WorkspaceShareWriter.Delete(
                new FindWorkspaceShareByRepId(repId),
                mStorageFiles.GetWorkspaceSharesFile(orgId));
        }

        /// <summary>
        /// Activity is registered before the user lookup, so a call that then throws for an unknown
        /// user has still been counted. Only the share of this user on this repository is removed.
        /// </summary>
        void IWorkspaceStore.DeleteWorkspaceShare(uint orgId, RepId repId, SEID user)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.ForRepositories(orgId);
            }

            int userId;
            if (!mSeidCache.TryRepositoriesGetSeidId(orgId, user, out userId))
            {
                throw new CmException("SECURITY_USER_GROUP_UNKNOWN", user.Data);
            }

            WorkspaceShareWriter.Delete(
                new FindWorkspaceShareByUserAndRepId(userId, repId),
                mStorageFiles.GetWorkspaceSharesFile(orgId));
        }

        /// <summary>
        /// Name and path go through GetStringOffset into this repository's connection names and
        /// paths files, so a repeated name reuses its stored offset. The timestamp is stored as
        /// DateTime ticks.
        /// </summary>
        void IWorkspaceStore.UpdateUvcsConnectionLocation(
            uint orgId,
            RepId repId,
            System.Guid id,
            string name,
            string path,
            DateTime utcNow)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            long nameOffset = GetStringOffset(name, mStorageFiles.GetUvcsConnectionNamesFile(orgId, repId));
            long pathOffset = GetStringOffset(path, mStorageFiles.GetUvcsConnectionPathsFile(orgId, repId));

            UvcsConnectionWriter.UpdateLocation(
                id,
                nameOffset,
                pathOffset,
                utcNow.Ticks,
                mStorageFiles.GetUvcsConnectionsFile(orgId, repId));
        }

        /// <summary>
        /// The target type is stored as a byte, so UvcsConnectionTargetType values must fit in
        /// 0–255.
        /// </summary>
        void IWorkspaceStore.UpdateUvcsConnectionTarget(
            uint orgId,
            RepId repId,
            System.Guid id,
            int targetId,
            UvcsConnectionTargetType targetType,
            int loadedChangesetId,
            DateTime utcNow)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            UvcsConnectionWriter.UpdateTarget(
                id,
                targetId,
                (byte)targetType,
                loadedChangesetId,
                utcNow.Ticks,
                mStorageFiles.GetUvcsConnectionsFile(orgId, repId));
        }

        /// <summary>
        /// The writer returns the removed row. An empty row means there was no connection with that
        /// id, and a MetadataId of -1 is the marker written by SaveUvcsConnectionWithoutMetadata,
        /// so in both cases there is no metadata folder to remove. Only a row that had metadata
        /// leads to deleting the connection folder, and a failure there is logged rather than
        /// thrown.
        /// </summary>
        void IWorkspaceStore.DeleteUvcsConnection(uint orgId, RepId repId, Guid id)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            UvcsConnectionRow row = UvcsConnectionWriter.DeleteUvcsConnection(
                id,
                mStorageFiles.GetUvcsConnectionsFile(orgId, repId));

            if (UvcsConnectionRow.IsEmpty(ref row))
                return;

            if (row.MetadataId == -1)
                return;

            DeleteUvcsConnectionFolder(orgId, repId, id, mStorageFiles);
        }

        /// <summary>
        /// Returns the id of the newly written metadata set. The per-connection lock is held for
        /// the whole sequence (write, commit, next id, row update), so two updates of the same
        /// connection through this lock cannot interleave their commits or id allocations.
        /// </summary>
        int IWorkspaceStore.UpdateUvcsConnectionMetadata(
            uint orgId,
            RepId repId,
            Guid connectionId,
            UvcsConnectionMetadata metadata,
            DateTime utcNow)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            ILock writeLock = mUvcsConnectionLock.Get(orgId, repId, connectionId);
            writeLock.Acquire();

            try
            {
                string connectionMetadataFolder =
                    mStorageFiles.Paths.GetUvcsConnectionMetadataSetFolder(orgId, repId, connectionId);

                // The GUID text is appended with no separator, making a sibling path of the set
                // folder with 36 extra characters rather than a subfolder inside it.
                string temporaryFolder = connectionMetadataFolder + Guid.NewGuid().ToString();

                try
                {
                    // The tree names file is taken from StorageFiles for the connection, not from
                    // the temporary folder.
                    WriteWorkspaceMetadata.Write(
                        metadata,
                        WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeFile(
                            temporaryFolder, mActiveAlertTopic),
                        WorkspaceMetadataSetFiles.Write.GetNewWorkspaceChangedTreeFile(
                            temporaryFolder, mActiveAlertTopic),
                        WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeRevsFile(
                            temporaryFolder, mActiveAlertTopic),
                        WorkspaceMetadataSetFiles.Write.GetNewFullyCheckedDirectoriesFile(
                            temporaryFolder, mActiveAlertTopic),
                        WorkspaceMetadataSetFiles.Write.GetNewMountPointIdsFile(
                            temporaryFolder, mActiveAlertTopic),
                        mStorageFiles.GetUvcsConnectionsWorkspaceTreeNamesFile(orgId, repId, connectionId),
                        WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeSeidsFile(
                            temporaryFolder, mActiveAlertTopic),
                        WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeXlinksFile(
                            temporaryFolder, mActiveAlertTopic));
                }
                catch
                {
                    // A failed write removes the partial temporary folder and rethrows, leaving
                    // the committed set and the connection row untouched.
                    WorkspaceMetadataSetFiles.Write.DeleteFolder(temporaryFolder);
                    throw;
                }

                // Reached only after every file of the new set was written; Commit moves the
                // temporary set into place of the connection's set folder.
                WorkspaceMetadataSetFiles.Write.Commit(temporaryFolder, connectionMetadataFolder);

                // The id sequence starts at 1, initialized by SaveUvcsConnectionWithMetadata, so
                // the first update here returns the next id after that.
                int metadataId = MetadataId.GetNextId(
                    mStorageFiles.GetUvcsConnectionsMetadataIdFile(orgId, repId, connectionId));

                long serverOffset = GetStringOffset(
                    metadata.Server, mStorageFiles.GetUvcsConnectionServersFile(orgId, repId));

                UvcsConnectionWriter.UpdateMetadata(
                    connectionId,
                    serverOffset,
                    metadata.RepositoryId,
                    metadata.TargetId,
                    (byte)metadata.TargetType,
                    metadata.LoadedChangesetId,
                    (byte)metadata.WorkspaceType,
                    metadataId,
                    utcNow.Ticks,
                    mStorageFiles.GetUvcsConnectionsFile(orgId, repId));

                return metadataId;
            }
            finally
            {
                // Released in finally so an exception from writing, committing or updating the row
                // never leaves the connection locked.
                writeLock.Release();
            }
        }

        /// <summary>
        /// Unlike UpdateUvcsConnectionMetadata, this writes straight into the final metadata folder
        /// without a temporary folder or the connection lock. On failure the whole folder is
        /// deleted and the exception rethrown before any id file or row is written.
        /// </summary>
        void IWorkspaceStore.SaveUvcsConnectionWithMetadata(
            uint orgId,
            RepId repId,
            Guid id,
            string name,
            string path,
            UvcsConnectionMetadata metadata,
            DateTime utcNow)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            string connectionMetadataFolder =
                mStorageFiles.Paths.GetUvcsConnectionMetadataSetFolder(orgId, repId, id);

            try
            {
                WriteWorkspaceMetadata.Write(
                    metadata,
                    WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeFile(
                        connectionMetadataFolder, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Write.GetNewWorkspaceChangedTreeFile(
                        connectionMetadataFolder, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeRevsFile(
                        connectionMetadataFolder, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Write.GetNewFullyCheckedDirectoriesFile(
                        connectionMetadataFolder, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Write.GetNewMountPointIdsFile(
                        connectionMetadataFolder, mActiveAlertTopic),
                    mStorageFiles.GetUvcsConnectionsWorkspaceTreeNamesFile(orgId, repId, id),
                    WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeSeidsFile(
                        connectionMetadataFolder, mActiveAlertTopic),
                    WorkspaceMetadataSetFiles.Write.GetNewWorkspaceTreeXlinksFile(
                        connectionMetadataFolder, mActiveAlertTopic));
            }
            catch
            {
                WorkspaceMetadataSetFiles.Write.DeleteFolder(connectionMetadataFolder);
                throw;
            }

            // The first set always gets id 1; later updates draw their ids from
            // MetadataId.GetNextId on the same file.
            int firstMetadataId = 1;

            MetadataId.Init(
                firstMetadataId,
                mStorageFiles.GetUvcsConnectionsMetadataIdFile(orgId, repId, id));

            // The target RepId is stored as its two parts, Id and DeprecatedModuleId, and the
            // server name, name and path are each stored as offsets into their own per-repository
            // names files.
            UvcsConnectionRow row = new UvcsConnectionRow(
                id,
                GetStringOffset(name, mStorageFiles.GetUvcsConnectionNamesFile(orgId, repId)),
                GetStringOffset(path, mStorageFiles.GetUvcsConnectionPathsFile(orgId, repId)),
                GetStringOffset(metadata.Server, mStorageFiles.GetUvcsConnectionServersFile(orgId, repId)),
                metadata.RepositoryId.Id,
                metadata.RepositoryId.DeprecatedModuleId,
                metadata.TargetId,
                (byte)metadata.TargetType,
                metadata.LoadedChangesetId,
                (byte)metadata.WorkspaceType,
                firstMetadataId,
                utcNow.Ticks);

            UvcsConnectionWriter.Write(
                ref row, mStorageFiles.GetUvcsConnectionsFile(orgId, repId));
        }

        /// <summary>
        /// Writes only the connection row. The metadata id -1 marks the connection as having no
        /// metadata set, which DeleteUvcsConnection checks to skip deleting a folder.
        /// </summary>
        void IWorkspaceStore.SaveUvcsConnectionWithoutMetadata(
            uint orgId,
            RepId repId,
            System.Guid id,
            string name,
            string path,
            string targetServer,
            RepId targetRepId,
            int targetId,
            UvcsConnectionTargetType targetType,
            int loadedChangesetId,
            UvcsConnectionWorkspaceType workspaceType,
            DateTime utcNow)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            UvcsConnectionRow row = new UvcsConnectionRow(
                id,
                GetStringOffset(name, mStorageFiles.GetUvcsConnectionNamesFile(orgId, repId)),
                GetStringOffset(path, mStorageFiles.GetUvcsConnectionPathsFile(orgId, repId)),
                GetStringOffset(targetServer, mStorageFiles.GetUvcsConnectionServersFile(orgId, repId)),
                targetRepId.Id,
                targetRepId.DeprecatedModuleId,
                targetId,
                (byte)targetType,
                loadedChangesetId,
                (byte)workspaceType,
                -1,
                utcNow.Ticks);

            UvcsConnectionWriter.Write(
                ref row, mStorageFiles.GetUvcsConnectionsFile(orgId, repId));
        }

        /// <summary>
        /// All values are passed to the writer as given, into the repository's Git connections
        /// file.
        /// </summary>
        void IWorkspaceStore.SaveGitConnection(
            uint orgId,
            RepId repId,
            string repositoryUrl,
            string token,
            string branch,
            string loadedCommitSha,
            Guid accessId)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            GitConnectionWriter.Write(
                repositoryUrl,
                token,
                branch,
                loadedCommitSha,
                accessId,
                mStorageFiles.GetGitConnectionsFile(orgId, repId));
        }

        /// <summary>
        /// An empty list returns before any file access. The file is written first and the cache is
        /// updated only when TryGetRepositoryCacheToUpdate supplies an index; no writing activity
        /// is registered here.
        /// </summary>
        void IWorkspaceStore.SaveGitLfsRevisionIds(uint orgId, RepId repId, List<int> revIds)
        {
            if (revIds.Count == 0)
                return;

            GitLfsRevisionWriter.Write(revIds, mStorageFiles.GetWorkspaceGitLfsRevisionsFile(orgId, repId));

            if (!mGetWorkspaceGitLfsRevisionsCache.TryGetRepositoryCacheToUpdate(orgId, repId, out WorkspaceGitLfsRevisionsCache.RepositoryIndex repositoryCache))
                return;

            repositoryCache.Add(revIds);
        }

        void IWorkspaceStore.RemoveGitLfsRevisionIds(uint orgId, RepId repId, HashSet<int> revIds)
        {
            // The Try variant returns null when there is no LFS revisions file, and then nothing
            // is removed and the cache is left as is.
            IMemoryMappedStorageFile storageFile = mStorageFiles.TryGetWorkspaceGitLfsRevisionsFile(orgId, repId);

            if (storageFile == null)
                return;

            GitLfsRevisionWriter.Remove(revIds, storageFile);

            if (!mGetWorkspaceGitLfsRevisionsCache.TryGetRepositoryCacheToUpdate(orgId, repId, out WorkspaceGitLfsRevisionsCache.RepositoryIndex repositoryCache))
                return;

            // The cast selects the Remove overload that takes an IEnumerable<int>.
            repositoryCache.Remove((IEnumerable<int>)revIds);
        }

        void IWorkspaceStore.SaveWorkspaceUvcsBlobMappings(
            uint orgId,
            RepId repId,
            string targetServer,
            RepId targetRepId,
            List<WorkspaceUvcsBlobMapping> mappings)
        {
            // The writer gets both the mappings file and the target repositories file plus the
            // repository's cache, so file and cache are updated in one call.
            BlobMappingWriter.Write(
                targetServer,
                targetRepId,
                mappings,
                mStorageFiles.GetWorkspaceUvcsBlobMappingsFile(orgId, repId),
                mStorageFiles.GetWorkspaceUvcsBlobTargetRepositoriesFile(orgId, repId),
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId));
        }

        void IWorkspaceStore.DeleteWorkspaceUvcsBlobMappings(
            uint orgId,
            RepId repId,
            List<int> workspaceRevIds)
        {
            BlobMappingWriter.Delete(
                new HashSet<int>(workspaceRevIds),
                mStorageFiles.GetWorkspaceUvcsBlobMappingsFile(orgId, repId),
                mGetWorkspaceUvcsBlobMappingCache.GetRepositoryCache(orgId, repId));
        }

        void IWorkspaceStore.ScheduleWorkspaceRetention(uint orgId, RepId repId)
        {
            // Scheduling is optional; with no scheduler the call does nothing.
            if (mWorkspaceRetentionScheduler == null)
                return;

            mWorkspaceRetentionScheduler.Shedule(orgId, repId);
        }

        /// <summary>
        /// Open files in the folder are closed first so the recursive delete is not blocked by
        /// them. Any failure is only logged as a warning, since the caller has already removed the
        /// connection row.
        /// </summary>
        static void DeleteUvcsConnectionFolder(
            uint orgId,
            RepId repId,
            System.Guid id,
            StorageFiles storageFiles)
        {
            string folder = storageFiles.Paths.GetUvcsConnectionFolder(orgId, repId, id);

            try
            {
                storageFiles.CloseAllFilesInDirectory(folder);
                Directory.Delete(folder, true);
            }
            catch (Exception ex)
            {
                mLog.WarnFormat(
                    "Cannot delete the folder of the uvcs connection {0} ({1}). Error: {2}{3}{4}",
                    id, folder, ex.Message, Environment.NewLine, ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns the offset of name in namesFile, appending it only when NameReader reports -1
        /// (not found). For example, storing the same path twice writes it once: the first call
        /// appends and returns the new offset, the second finds and returns that same offset.
        /// </summary>
        static long GetStringOffset(
            string name,
            LockedStorageFile namesFile)
        {
            long offset = NameReader.FindNameOffset(name, namesFile);
            if (offset != -1)
                return offset;

            return NameWriter.Write(name, namesFile);
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidStore mSeidStore;
        readonly SeidCache mSeidCache;
        /// <summary>
        /// May be null; each use is guarded.
        /// </summary>
        readonly RegisterWritingActivity mRegisterWritingActivity;
        readonly UvcsConnectionLock mUvcsConnectionLock;
        readonly GetWorkspaceUvcsBlobMappingCache mGetWorkspaceUvcsBlobMappingCache;
        readonly GetWorkspaceGitLfsRevisionsCache mGetWorkspaceGitLfsRevisionsCache;
        /// <summary>
        /// May be null; ScheduleWorkspaceRetention then does nothing.
        /// </summary>
        readonly WorkspaceRetentionScheduler mWorkspaceRetentionScheduler;
        readonly IActiveAlertTopic mActiveAlertTopic;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
