/*
 * Builds and opens the storage files of one connection's metadata set. Write creates each file
 * anew inside a given folder: memory-mapped files for the fixed-size tree, revision, directory and
 * mount id rows, and locked files for the count-prefixed owner and xlink lists. Commit then swaps
 * that folder into place. Read opens the same files at the connection's path with the same
 * versions and row sizes, so a set written by Write is opened as it was created.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;

using DatalayerFs.Upgrades;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// The files of a uvcs connection's metadata set folder: the workspace and changed trees, the
    /// tree revisions, the fully checked directories with their mount ids, and the owners and
    /// xlinks the revisions and trees refer to. They are opened on their own, outside the storage
    /// file caches, and hold no handle between accesses.
    /// </summary>
    internal static class WorkspaceMetadataSetFiles
    {
        /// <summary>
        /// Each file's version is stamped at creation and given again when opening. The revisions
        /// file takes WorkspaceTreeRevisionRow.VERSION instead.
        /// </summary>
        internal const short WORKSPACE_TREE_VERSION = 1;
        internal const short WORKSPACE_CHANGED_TREE_VERSION = 1;
        internal const short FULLY_CHECKED_DIRECTORIES_VERSION = 1;
        internal const short MOUNT_POINT_IDS_VERSION = 1;
        internal const short WORKSPACE_TREE_SEIDS_VERSION = 1;
        internal const short WORKSPACE_TREE_XLINKS_VERSION = 1;

        /// <summary>
        /// Creates the files of a metadata set in a folder, and moves a complete folder into place.
        /// </summary>
        internal static class Write
        {
            /// <summary>
            /// Write paths are built from the folder passed in, so a whole set can be written into
            /// a temporary folder before Commit moves it.
            /// </summary>
            internal static IMemoryMappedStorageFile GetNewWorkspaceTreeFile(
                string folder, IActiveAlertTopic activeAlertTopic)
            {
                return BuildNewMemoryMappedFile(
                    StorageFilePaths.GetUvcsConnectionsWorkspaceTreeFile(folder),
                    WORKSPACE_TREE_VERSION,
                    WorkspaceTreeChildRow.StructSize,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetNewWorkspaceChangedTreeFile(
                string folder, IActiveAlertTopic activeAlertTopic)
            {
                return BuildNewMemoryMappedFile(
                    StorageFilePaths.GetUvcsConnectionsWorkspaceChangedTreeFile(folder),
                    WORKSPACE_CHANGED_TREE_VERSION,
                    WorkspaceChangedTreeChildRow.StructSize,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetNewWorkspaceTreeRevsFile(
                string folder, IActiveAlertTopic activeAlertTopic)
            {
                // Created at WorkspaceTreeRevisionRow.VERSION, so a new revisions file is opened
                // with no upgrade list, unlike the one opened by Read.
                return BuildNewMemoryMappedFile(
                    StorageFilePaths.GetUvcsConnectionsWorkspaceTreeRevsFile(folder),
                    WorkspaceTreeRevisionRow.VERSION,
                    WorkspaceTreeRevisionRow.StructSize,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetNewFullyCheckedDirectoriesFile(
                string folder, IActiveAlertTopic activeAlertTopic)
            {
                return BuildNewMemoryMappedFile(
                    StorageFilePaths.GetUvcsConnectionsFullyCheckedDirectoriesFile(folder),
                    FULLY_CHECKED_DIRECTORIES_VERSION,
                    FullyCheckedDirectoryRow.StructSize,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetNewMountPointIdsFile(
                string folder, IActiveAlertTopic activeAlertTopic)
            {
                return BuildNewMemoryMappedFile(
                    StorageFilePaths.GetUvcsConnectionsMountPointIdsFile(folder),
                    MOUNT_POINT_IDS_VERSION,
                    MountPointIdRow.StructSize,
                    activeAlertTopic);
            }

            /// <summary>
            /// Owners and xlinks use locked files rather than fixed-row mappings, because their
            /// items are strings and serialized xlinks read one by one after a 16-bit count.
            /// </summary>
            internal static LockedStorageFile GetNewWorkspaceTreeSeidsFile(
                string folder, IActiveAlertTopic activeAlertTopic)
            {
                return BuildNewLockedFile(
                    StorageFilePaths.GetUvcsConnectionsWorkspaceTreeSeidsFile(folder),
                    WORKSPACE_TREE_SEIDS_VERSION,
                    activeAlertTopic);
            }

            internal static LockedStorageFile GetNewWorkspaceTreeXlinksFile(
                string folder, IActiveAlertTopic activeAlertTopic)
            {
                return BuildNewLockedFile(
                    StorageFilePaths.GetUvcsConnectionsWorkspaceTreeXlinksFile(folder),
                    WORKSPACE_TREE_XLINKS_VERSION,
                    activeAlertTopic);
            }

            /// <summary>
            /// Removes the folder and everything in it, and does nothing if the folder is missing.
            /// </summary>
            internal static void DeleteFolder(string folder)
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }

            /// <summary>
            /// Puts the written folder in the place of the current one. The current folder is
            /// first moved aside, so if the move fails it is put back and nothing is lost.
            /// </summary>
            internal static void Commit(string temporaryFolder, string folder)
            {
                // With no current folder, the written folder simply moves into place.
                if (!Directory.Exists(folder))
                {
                    Directory.Move(temporaryFolder, folder);
                    return;
                }

                // A fresh Guid in the name keeps this move from colliding with any folder left by
                // an earlier commit; a set folder X moves to X.old followed by the Guid text.
                string previousFolder = folder + OLD_FOLDER_SUFFIX + Guid.NewGuid().ToString();
                // Directory.Move fails when the destination exists, so the current folder has to
                // leave before the new one can arrive.
                Directory.Move(folder, previousFolder);

                try
                {
                    Directory.Move(temporaryFolder, folder);
                }
                catch
                {
                    // The previous folder goes back before the error is rethrown, so the set stays
                    // as it was.
                    Directory.Move(previousFolder, folder);
                    throw;
                }

                // Cleanup runs only after the new folder is in place, so if the deletion throws,
                // the new set is already committed.
                DeleteFolder(previousFolder);
            }

            /// <summary>
            /// A file left at the path by an earlier failed write is replaced.
            /// </summary>
            static IMemoryMappedStorageFile BuildNewMemoryMappedFile(
                string path, short version, int structSize, IActiveAlertTopic activeAlertTopic)
            {
                // After any leftover file is deleted, a new file is created at the given version
                // and opened with the given row size and no upgrade list.
                if (File.Exists(path))
                    File.Delete(path);

                MemoryMappedStorageFile.Create(path, version);

                return StandardPerfMemoryMappedFile.Build(
                    path, version, structSize, null, activeAlertTopic);
            }

            static LockedStorageFile BuildNewLockedFile(
                string path, short version, IActiveAlertTopic activeAlertTopic)
            {
                LockedStorageFile.Create(path, version);

                return LockedStorageFile.Build(path, version, activeAlertTopic);
            }

            const string OLD_FOLDER_SUFFIX = ".old";
        }

        /// <summary>
        /// Opens the files of a connection's current metadata set. The revisions file is brought
        /// to the current row version on first access.
        /// </summary>
        internal static class Read
        {
            /// <summary>
            /// Read paths are resolved through StorageFilePaths from orgId, repId and connectionId,
            /// and point at the committed set rather than a temporary folder.
            /// </summary>
            internal static IMemoryMappedStorageFile GetWorkspaceTreeFile(
                uint orgId, RepId repId, Guid connectionId,
                StorageFilePaths paths, IActiveAlertTopic activeAlertTopic)
            {
                return StandardPerfMemoryMappedFile.Build(
                    paths.GetUvcsConnectionsWorkspaceTreeFile(orgId, repId, connectionId),
                    WORKSPACE_TREE_VERSION,
                    WorkspaceTreeChildRow.StructSize,
                    null,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetWorkspaceChangedTreeFile(
                uint orgId, RepId repId, Guid connectionId,
                StorageFilePaths paths, IActiveAlertTopic activeAlertTopic)
            {
                return StandardPerfMemoryMappedFile.Build(
                    paths.GetUvcsConnectionsWorkspaceChangedTreeFile(orgId, repId, connectionId),
                    WORKSPACE_CHANGED_TREE_VERSION,
                    WorkspaceChangedTreeChildRow.StructSize,
                    null,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetWorkspaceTreeRevsFile(
                uint orgId, RepId repId, Guid connectionId,
                StorageFilePaths paths, IActiveAlertTopic activeAlertTopic)
            {
                // UpgradeWorkspaceTreeRevision.Upgrades is the only upgrade list passed among
                // these files; every other file opens at a single fixed version.
                return StandardPerfMemoryMappedFile.Build(
                    paths.GetUvcsConnectionsWorkspaceTreeRevsFile(orgId, repId, connectionId),
                    WorkspaceTreeRevisionRow.VERSION,
                    WorkspaceTreeRevisionRow.StructSize,
                    UpgradeWorkspaceTreeRevision.Upgrades,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetFullyCheckedDirectoriesFile(
                uint orgId, RepId repId, Guid connectionId,
                StorageFilePaths paths, IActiveAlertTopic activeAlertTopic)
            {
                return StandardPerfMemoryMappedFile.Build(
                    paths.GetUvcsConnectionsFullyCheckedDirectoriesFile(orgId, repId, connectionId),
                    FULLY_CHECKED_DIRECTORIES_VERSION,
                    FullyCheckedDirectoryRow.StructSize,
                    null,
                    activeAlertTopic);
            }

            internal static IMemoryMappedStorageFile GetMountPointIdsFile(
                uint orgId, RepId repId, Guid connectionId,
                StorageFilePaths paths, IActiveAlertTopic activeAlertTopic)
            {
                return StandardPerfMemoryMappedFile.Build(
                    paths.GetUvcsConnectionsMountPointIdsFile(orgId, repId, connectionId),
                    MOUNT_POINT_IDS_VERSION,
                    MountPointIdRow.StructSize,
                    null,
                    activeAlertTopic);
            }

            /// <summary>
            /// Opened at the same versions that Write creates them with.
            /// </summary>
            internal static LockedStorageFile GetWorkspaceTreeSeidsFile(
                uint orgId, RepId repId, Guid connectionId,
                StorageFilePaths paths, IActiveAlertTopic activeAlertTopic)
            {
                return LockedStorageFile.Build(
                    paths.GetUvcsConnectionsWorkspaceTreeSeidsFile(orgId, repId, connectionId),
                    WORKSPACE_TREE_SEIDS_VERSION,
                    activeAlertTopic);
            }

            internal static LockedStorageFile GetWorkspaceTreeXlinksFile(
                uint orgId, RepId repId, Guid connectionId,
                StorageFilePaths paths, IActiveAlertTopic activeAlertTopic)
            {
                return LockedStorageFile.Build(
                    paths.GetUvcsConnectionsWorkspaceTreeXlinksFile(orgId, repId, connectionId),
                    WORKSPACE_TREE_XLINKS_VERSION,
                    activeAlertTopic);
            }
        }
    }
}
