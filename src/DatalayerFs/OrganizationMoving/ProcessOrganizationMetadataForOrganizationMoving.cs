/*
 * Moves an organization's on-disk metadata directory between the local storage root and a bundle
 * directory. Exporting closes the organization's open storage files and copies the whole tree into
 * an existing destination. Importing also closes those files first. If there is no local root yet,
 * it creates one and copies everything. If a local root exists, it reconciles the two: repository
 * folders missing from the bundle are deleted, files of repositories present on both sides are
 * backed up under the operation id, and then the bundle is copied over. SyncOrganizationData later
 * reads the repositories backup to find deleted repositories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using DatalayerFs.Serializers;
using Codice.Utils;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace DatalayerFs.OrganizationMoving;

public sealed class ProcessOrganizationMetadataForOrganizationMoving
{
    /// <summary>
    /// Supplies both the path scheme and the call that closes open organization files, and is used
    /// in both copy directions.
    /// </summary>
    private readonly StorageFiles mStorageFiles;

    public ProcessOrganizationMetadataForOrganizationMoving(StorageFiles storageFiles)
    {
        mStorageFiles = storageFiles;
    }

    public void CopyFromJetToBundle(
        uint organizationId,
        string destinationDirectoryPath,
        CancellationToken cancellationToken)
    {
        // Both directories are checked before any file is closed, so a bad path fails without
        // touching the open storage files.
        if (!Directory.Exists(destinationDirectoryPath))
        {
            throw new Exception(string.Format(
                "Destination directory '{0}' does not exist", destinationDirectoryPath));
        }

        string organizationBasePath = mStorageFiles.Paths.GetOrganizationBasePath(organizationId);

        if (!Directory.Exists(organizationBasePath))
        {
            throw new Exception(string.Format(
                "Source directory '{0}' does not exist", organizationBasePath));
        }

        // Files are closed before the tree is copied, so the storage layer holds none of them open
        // during the copy.
        mStorageFiles.CloseAllOrganizationFiles(organizationId);

        CopyDirectoryRecurse.Copy(
            organizationBasePath, destinationDirectoryPath, cancellationToken);
    }

    public void CopyFromBundleToJet(
        uint organizationId,
        string sourceDirectoryPath,
        string operationId)
    {
        // The system will error if source and destination directories match:
        // The source directory is "...OrganizationStorage/{org_id}/rep_{rep_id}".
        // Which is the same directory that the memory mapped file
        // "...OrganizationStorage/{org_id}/rep_{rep_id}".rob is associated with

        mStorageFiles.CloseAllOrganizationFiles(organizationId);

        string destinationDirectoryPath = mStorageFiles.Paths.GetOrganizationBasePath(organizationId);

        // A missing local root means a first import, so there is nothing to reconcile or back up.
        if (!Directory.Exists(destinationDirectoryPath))
        {
            CopyNewFromBundleToJet(sourceDirectoryPath, destinationDirectoryPath);
            return;
        }

        CopyExistingFromBundleToJet(
            organizationId, sourceDirectoryPath, destinationDirectoryPath, operationId, mStorageFiles);
    }

    private static void CopyNewFromBundleToJet(string sourceDirectoryPath, string destinationDirectoryPath)
    {
        // Makes sure the target exists before the recursive copy writes into it.
        Directory.CreateDirectory(destinationDirectoryPath);

        CopyDirectoryRecurse.Copy(
            sourceDirectoryPath, destinationDirectoryPath, CancellationToken.None);
    }

    // If either the sync fails or the sync result in upload fails, then it must be possible to restart the process
    // from a safe point.
    //
    // A "safe point" means that the data is at least as old as the data in the source, so that the remaining
    // incremental sync will bring the storage to a point where the data is the same.

    private static void CopyExistingFromBundleToJet(
        uint organizationId,
        string sourceDirectoryPath,
        string destinationDirectoryPath,
        string operationId,
        StorageFiles storageFiles)
    {
        // Both repository sets are read from folder names before anything changes, so the set
        // operations below compare the state before the import.
        HashSet<RepId> sourceRepositories =
            GetRepositoriesStoredInDirectory(sourceDirectoryPath);

        HashSet<RepId> destinationRepositories =
            GetRepositoriesStoredInDirectory(destinationDirectoryPath);

        // The repositories file is backed up before any folder is removed. If that file is
        // missing, BackupFile throws FileNotFoundException and the import stops before any
        // deletion.
        BackupFile(
            storageFiles.Paths.GetRepositoriesFile(organizationId),
            storageFiles.Paths.GetRepositoriesBackupFile(organizationId, operationId));

        // Repositories found only in the destination are removed with all their contents. Example:
        // destination {1,2,3} and bundle {1,3} lose folder 2.
        IEnumerable<RepId> deletedRepositories = destinationRepositories.Except(sourceRepositories);
        foreach (RepId deletedRepository in deletedRepositories)
        {
            RemoveRepositoryStoredInDirectory(destinationDirectoryPath, deletedRepository);
        }

        // Only repositories on both sides get their revisions data and blob index backed up.
        // Repositories that are new in the bundle have no old files to keep.
        IEnumerable<RepId> updatedRepositories = sourceRepositories.Intersect(destinationRepositories);
        foreach (RepId updatedRepId in updatedRepositories)
        {
            BackupFile(
                storageFiles.Paths.GetRepositoryRevisionsDataFile(organizationId, updatedRepId),
                storageFiles.Paths.GetRepositoryRevisionsDataBackupFile(
                    organizationId, updatedRepId, operationId));

            BackupFile(
                storageFiles.Paths.GetRepositoryBlobIndexFile(organizationId, updatedRepId),
                storageFiles.Paths.GetRepositoryBlobIndexBackupFile(organizationId, updatedRepId, operationId));
        }

        // The copy runs last and cannot be cancelled, so the backups above exist before any
        // destination file is overwritten.
        CopyDirectoryRecurse.Copy(
            sourceDirectoryPath, destinationDirectoryPath, CancellationToken.None);
    }

    /// <summary>
    /// Maps each subdirectory name to a RepId and skips names that yield RepId.Invalid, so other
    /// folders in the root are ignored.
    /// </summary>
    private static HashSet<RepId> GetRepositoriesStoredInDirectory(
        string parentDirectoryPath)
    {
        return Directory
            .GetDirectories(parentDirectoryPath)
            .Select(dirPath => new DirectoryInfo(dirPath))
            .Select(dirInfo => dirInfo.Name)
            .Select(dirName => StorageFilePaths.GetRepIdFromDirectoryName(dirName, "", ""))
            .Where(repId => !repId.Equals(RepId.Invalid))
            .ToHashSet();
    }

    private static void RemoveRepositoryStoredInDirectory(
        string parentDirectoryPath,
        RepId repId)
    {
        // Rebuilds the folder name from the RepId with the same empty extra arguments used when
        // parsing, so it matches the names found by GetRepositoriesStoredInDirectory.
        string repDirName = StorageFilePaths.GetRepositoryDirectoryName(repId, string.Empty, string.Empty);
        string repDirPath = Path.Combine(parentDirectoryPath, repDirName);
        Directory.Delete(repDirPath, true);
    }

    /// <summary>
    /// Copies a file to its backup path at most once, so a rerun of the same operation keeps the
    /// first backup rather than replacing it with newer data.
    /// </summary>
    private static void BackupFile(string filePath, string backupFilePath)
    {
        if (!System.IO.File.Exists(filePath))
        {
            throw new FileNotFoundException($"'{filePath}' does not exist");
        }

        // An existing backup is kept because it is the restart point; replacing it could record
        // files the interrupted run had already overwritten.
        if (System.IO.File.Exists(backupFilePath))
        {
            return;
        }

        // Writing to a .tmp name and then moving it means the backup name only ever appears for a
        // complete copy. A leftover .tmp is deleted first because File.Copy without overwrite
        // fails on an existing target.
        string tempBackupFilePath = backupFilePath + ".tmp";

        if (File.Exists(tempBackupFilePath))
        {
            File.Delete(tempBackupFilePath);
        }

        System.IO.File.Copy(filePath, tempBackupFilePath);
        System.IO.File.Move(tempBackupFilePath, backupFilePath);
    }
}
