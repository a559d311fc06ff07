/*
 * Chooses the storage path that a backup target covers: the repository's base metadata path, or
 * the organization's repositories directory when BackupTargetIds.IsRepositoriesId accepts the
 * target's RepId.
 */
using Codice.CM.Common;
using Codice.CM.Server.ReadOnly;

namespace DatalayerFs.Backup.Scheduler.Storage
{
    public static class BackupPath
    {
        public static string ForTarget(
            BackupTarget backupTarget,
            StorageFilePaths storageFilePaths)
        {
            if (!BackupTargetIds.IsRepositoriesId(backupTarget.RepId))
                return storageFilePaths.GetRepositoryBaseMetadataPath(
                    backupTarget.OrgId,
                    backupTarget.RepId);

            return storageFilePaths.GetRepositoriesDirectory(
                backupTarget.OrgId);
        }
    }
}
