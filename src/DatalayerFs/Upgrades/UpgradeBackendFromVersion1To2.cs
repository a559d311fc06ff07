using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Upgrades
{
    /// <summary>
    /// Backend version 2 moved the review assignee to the review users file and gave review
    /// comments their changeset, parent and type: each repository's reviews and review comments
    /// files are upgraded from version 1. The repositories of the organization need nothing.
    /// </summary>
    internal class UpgradeBackendFromVersion1To2 : UpgradeManager.IUpgrade
    {
        int UpgradeManager.IUpgrade.TargetDatabaseVersion { get { return 2; } }

        bool UpgradeManager.IUpgrade.UpgradeRepositories(
            uint orgId, StorageFiles storageFiles, ShareFolder shareFolder)
        {
            return true;
        }

        bool UpgradeManager.IUpgrade.UpgradeRepository(
            uint orgId, RepId repId, StorageFiles storageFiles, ShareFolder shareFolder)
        {
            bool bIsMultiInstance = storageFiles.Mode == JetMode.MultiInstance;
            StorageFilePaths paths = storageFiles.Paths;

            if (File.Exists(paths.GetRepositoryReviewsFile(orgId, repId)))
            {
                UpgradeCodeReviewFromVersion1ToVersion2.Upgrade(
                    orgId, repId, bIsMultiInstance, paths, shareFolder);
            }

            if (File.Exists(paths.GetRepositoryReviewCommentsFile(orgId, repId)))
            {
                UpgradeCodeReviewCommentFromVersion1ToVersion2.Upgrade(
                    orgId, repId, bIsMultiInstance, paths, shareFolder);
            }

            return true;
        }
    }
}
