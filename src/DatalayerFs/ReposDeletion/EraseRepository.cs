/*
 * Removes a repository's stored data for an organization: metadata directories, usage state, share
 * folder, purge and workspace-share records, read and write cache folders, and optionally its
 * blobs. EraseUnreachableRepo cleans both the live and the deleted metadata paths without
 * preconditions. EraseDeletedRepo first removes the repository's Deleted-state row from the
 * organization's repositories file and stops if none matched. Both send directory removal through
 * one retrying helper, which logs failures instead of throwing, so later cleanup steps still run.
 * RemoveUsageNotInList separately prunes per-repository usage entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice;
using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.LogWrapper;

using DatalayerFs.Cloud;
using DatalayerFs.FindConditions;
using DatalayerFs.Purge;
using DatalayerFs.Serializers;

namespace DatalayerFs.ReposDeletion
{
    internal static class EraseRepository
    {
        /// <summary>
        /// Pairs a deletion flag with a project id. FromNotDeleted sets ProjectId to Guid.Empty, so
        /// ProjectId has meaning only when DidDeleteRepo is true.
        /// </summary>
        internal struct Result
        {
            Result(bool didDeleteRepo, Guid projectId)
            {
                this.ProjectId = projectId;
                this.DidDeleteRepo = didDeleteRepo;
            }

            internal readonly Guid ProjectId;
            internal readonly bool DidDeleteRepo;

            internal static Result FromNotDeleted()
            {
                return new Result(didDeleteRepo: false, projectId: Guid.Empty);
            }

            internal static Result FromDeleted(Guid projectId)
            {
                return new Result(didDeleteRepo: true, projectId: projectId);
            }
        }

        /// <summary>
        /// Each metadata path is checked with Directory.Exists first, so a missing directory is
        /// skipped quietly rather than reaching the warning in RemoveJetMetadata. A directory that
        /// cannot be removed is logged, and the remaining steps still run.
        /// </summary>
        internal static void EraseUnreachableRepo(
            uint orgId,
            RepId repId,
            ShareFolder shareFolder,
            string readCacheFolder,
            string writeCacheFolder,
            StorageFiles storageFiles,
            IDeleteRepositoryBlobs deleteRepositoryBlobs)
        {
            string jetMetadataFromDeletedRepos =
                storageFiles.Paths.GetDeletedRepositoryBaseMetadataPath(orgId, repId);

            if (Directory.Exists(jetMetadataFromDeletedRepos))
            {
                RemoveJetMetadata(orgId, repId, jetMetadataFromDeletedRepos);
            }

            string jetRepMetadataPath =
                storageFiles.Paths.GetRepositoryBaseMetadataPath(orgId, repId);

            if (Directory.Exists(jetRepMetadataPath))
            {
                RemoveJetMetadata(orgId, repId, jetRepMetadataPath);
            }

            ServerPartialUsage.SetDeleted(orgId, repId);

            RemoveSharedFolder(orgId, repId, shareFolder);

            PurgeStore.DeletePurgesForDeletedRepository(orgId, repId, storageFiles);

            WorkspaceStore.DeleteWorkspaceSharesForDeletedRepository(
                orgId, repId, storageFiles);

            DeleteRepositoryCacheFolder.Delete(orgId, repId, readCacheFolder);
            DeleteRepositoryCacheFolder.Delete(orgId, repId, writeCacheFolder);

            // A null blob deleter means blob storage is left alone. Because this is the last step,
            // all local cleanup has already happened.
            if (deleteRepositoryBlobs == null)
            {
                return;
            }

            deleteRepositoryBlobs.DeleteRepository(orgId, repId);
        }

        /// <summary>
        /// Returns false and touches nothing else when no Deleted-state row matched. This covers a
        /// repository that is still active or has already been erased, so a second call for the
        /// same repository returns false.
        /// </summary>
        internal static bool EraseDeletedRepo(
            uint orgId,
            RepId repId,
            ShareFolder shareFolder,
            string readCacheFolder,
            string writeCacheFolder,
            StorageFiles storageFiles,
            IDeleteRepositoryBlobs deleteRepositoryBlobs)
        {
            if (!RemoveFromDeletedStorageList(orgId, repId, storageFiles))
            {
                return false;
            }

            // No existence check is made here, so a missing deleted-metadata folder produces a
            // warning log rather than being skipped.
            RemoveJetMetadata(
                orgId, repId,
                storageFiles.Paths.GetDeletedRepositoryBaseMetadataPath(orgId, repId));

            ServerPartialUsage.SetDeleted(orgId, repId);

            RemoveSharedFolder(orgId, repId, shareFolder);

            PurgeStore.DeletePurgesForDeletedRepository(orgId, repId, storageFiles);

            WorkspaceStore.DeleteWorkspaceSharesForDeletedRepository(
                orgId, repId, storageFiles);

            DeleteRepositoryCacheFolder.Delete(orgId, repId, readCacheFolder);
            DeleteRepositoryCacheFolder.Delete(orgId, repId, writeCacheFolder);

            if (deleteRepositoryBlobs != null)
            {
                deleteRepositoryBlobs.DeleteRepository(orgId, repId);
            }

            return true;
        }

        static void RemoveSharedFolder(
            uint orgId,
            RepId repId,
            ShareFolder shareFolder)
        {
            // A null share folder means there is no share directory to remove.
            if (shareFolder == null)
            {
                return;
            }

            Exception ex;
            if (TryDeleteDirectoryWithRetries(
                    shareFolder.GetRepositoryShareFolder(orgId, repId), out ex))
            {
                return;
            }

            // With ten attempts, a false result means every attempt threw, so ex holds the last
            // exception.
            mLog.ErrorFormat(
                "Unable to remove share folder for organization {0}, repository {1}: {2}",
                orgId, repId, ex.Message);
            mLog.DebugFormat("Stack trace:{0}{1}",
                Environment.NewLine, ex.StackTrace);
        }

        static bool RemoveFromDeletedStorageList(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile repositoriesFile =
                storageFiles.GetRepositoriesFile(orgId);

            // The match needs the id, the deprecated module id and the Deleted state together. A
            // row with the same id in any other state stays in place.
            List<RepositoryRow> removedRepos = RepositoryWriter.Remove(
                new FindByRepositoryIdAndState(
                    repId.Id, repId.DeprecatedModuleId, RepositoryState.Deleted),
                repositoriesFile);

            return removedRepos.Count > 0;
        }

        static void RemoveJetMetadata(
            uint orgId,
            RepId repToTerminate,
            string jetRepMetadataPath)
        {
            mLog.DebugFormat(
                "About to delete all local stored data of rep id [{0}] from org id " +
                "[{1}]. Path: [{2}]", repToTerminate, orgId, jetRepMetadataPath);

            if (!Directory.Exists(jetRepMetadataPath))
            {
                mLog.WarnFormat(
                    "Cannot delete local stored data of rep id [{0}] from org id [{1}]. " +
                    "Path not found: [{2}]",
                    repToTerminate, orgId, jetRepMetadataPath);
                return;
            }

            Exception ex;
            if (TryDeleteDirectoryWithRetries(jetRepMetadataPath, out ex))
            {
                return;
            }

            mLog.ErrorFormat(
                "Unable to remove repository metadata dir [{0}] of rep {1} after {2} " +
                "retries. {3}",
                jetRepMetadataPath, repToTerminate, MAX_DELETE_LOCALDIR_RETRIES,
                (ex == null) ? string.Empty : ex.Message);

            // An empty format string is logged when no exception was captured.
            mLog.DebugFormat(
                (ex == null) ? string.Empty : ex.StackTrace);
        }

        /// <summary>
        /// Returns true as soon as an attempt finds the directory absent, including after an
        /// earlier attempt's recursive delete partly succeeded before throwing. On false, e holds
        /// the exception from the final attempt.
        /// </summary>
        static bool TryDeleteDirectoryWithRetries(string path, out Exception e)
        {
            e = null;

            for (int i = 0; i < MAX_DELETE_LOCALDIR_RETRIES; i++)
            {
                try
                {
                    if (!Directory.Exists(path))
                    {
                        return true;
                    }

                    Directory.Delete(path, true);
                    return true;
                }
                catch (Exception ex)
                {
                    // The thread sleeps 3 × 1000 = 3000 ms after every failed attempt, including
                    // the tenth. Ten failures therefore block the caller for about 30 seconds
                    // before returning false.
                    Thread.Sleep(DELETE_LOCALDIR_RETRY_INTERVAL_SECS * 1000);
                    e = ex;
                    continue;
                }
            }

            return false;
        }

        internal static List<RepId> RemoveUsageNotInList(
            uint orgId, List<RepId> repIdsToKeep, bool bDryRun)
        {
            // An org id of 0 returns an empty list without consulting the usage file.
            if (orgId == 0)
            {
                return new List<RepId>();
            }

            // The returned list and the dry-run handling come entirely from the usage file call.
            // repIdsToKeep and bDryRun are passed through unchanged.
            return UsagePerRepositoryFile.RemoveOrganizationRepositoryUsageNotInList(
                orgId, repIdsToKeep, bDryRun);
        }

        static readonly ILog mLog = LogManager.GetLogger("DeleteRepositories");
        /// <summary>
        /// Caps the number of delete attempts per directory. The same value is reported in the
        /// failure log.
        /// </summary>
        const int MAX_DELETE_LOCALDIR_RETRIES = 10;
        const int DELETE_LOCALDIR_RETRY_INTERVAL_SECS = 3;
    }
}
