/*
 * Brings file-based repository storage up to CurrentDatabaseVersion by running an ordered list of
 * version steps, and reports whether a single repository still needs one. The full pass first
 * upgrades the shared repositories database, then each repository, and last writes the backend
 * (Jet) version file so that large installations can skip the per-repository pass next time.
 * Versions are read from info files and recorded through IDatabaseInfo after each step succeeds.
 * Every entry point returns at once when organizations are in use; otherwise organization id 0 is
 * used.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs.Upgrades;

namespace DatalayerFs
{
    public class UpgradeManager : IUpgradeManager
    {
        /// <summary>
        /// One version step: TargetDatabaseVersion is the version it reaches, and a false result
        /// from either method leaves the recorded version unchanged.
        /// </summary>
        internal interface IUpgrade
        {
            int TargetDatabaseVersion { get; }

            bool UpgradeRepositories(uint orgId, StorageFiles storageFiles,
                ShareFolder shareFolder);

            bool UpgradeRepository(uint orgId, RepId repId, StorageFiles storageFiles,
                ShareFolder shareFolder);
        }

        /// <summary>
        /// Any storage whose info file already holds this value returns before any step is looked
        /// at.
        /// </summary>
        public const int CurrentDatabaseVersion = 2;

        public UpgradeManager(
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles,
            ShareFolder shareFolder)
        {
            mDatabaseInfo = databaseInfo;
            mStorageFiles = storageFiles;
            mShareFolder = shareFolder;

            // Steps are kept in ascending TargetDatabaseVersion order, since the loops run them in
            // list order and record each target as it succeeds.
            mUpgrades = new List<IUpgrade>();
            mUpgrades.Add(new UpgradeBackendFromVersion1To2());
        }

        /// <summary>
        /// Reads this repository's info file and applies any steps above its stored version,
        /// without touching the other repositories or the Jet version file.
        /// </summary>
        internal void UpgradeRepository(RepId repId)
        {
            if (mStorageFiles.UseOrganizations)
                return;

            UpgradeRepositoryDb(0, repId, mDatabaseInfo, mStorageFiles,
                mShareFolder, mUpgrades);
        }

        /// <summary>
        /// An existing file stops the write only when organizations are in use; otherwise the file
        /// is rewritten on every call. The lock serializes writers within this instance only.
        /// </summary>
        internal void InitJetVersion()
        {
            if (mStorageFiles.UseOrganizations &&
                JetVersion.Exists(mStorageFiles.Paths))
                return;

            lock(mJetVersionInitLock)
            {
                JetVersion.Write(mStorageFiles.Paths, CurrentDatabaseVersion);
            }
        }

        /// <summary>
        /// Order matters: the Jet version file is written only after the shared database and every
        /// repository have been handled. An exception part way leaves it unwritten, is logged and
        /// returns false, so the next call repeats the pass.
        /// </summary>
        bool IUpgradeManager.UpgradeRepositories()
        {
            if (mStorageFiles.UseOrganizations)
                return true;

            try
            {
                UpgradeRepositoriesDb(
                    0,
                    mUpgrades,
                    mDatabaseInfo,
                    mStorageFiles,
                    mShareFolder);

                List<RepId> repNames = RepositoryQuery.GetRepIdList(0,
                    null, mStorageFiles);

                // With 10 repositories the pass always runs, and each repository already at
                // version 2 returns at once; with 600 repositories and a Jet version of 2 it is
                // skipped.
                if (!IsBackendUpgradeNeeded(repNames.Count, mStorageFiles.Paths))
                    return true;

                foreach (RepId repName in repNames)
                {
                    UpgradeRepositoryDb(
                        0,
                        repName,
                        mDatabaseInfo,
                        mStorageFiles,
                        mShareFolder,
                        mUpgrades);
                }

                JetVersion.Write(mStorageFiles.Paths, CurrentDatabaseVersion);
                return true;
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "The Jet backend upgrade failed because of the error: {0}",
                    ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Any failure while reading the version is logged and reported as not upgraded.
        /// </summary>
        bool IUpgradeManager.IsRepositoryUpgraded(RepId repId)
        {
            if (mStorageFiles.UseOrganizations)
                return true;

            try
            {
                return !IsRepositoryUpgradeNeeded(
                    0,
                    repId,
                    mDatabaseInfo,
                    mStorageFiles);
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "The repository {0} version cannot be checked. Error:{1}",
                    repId, ex.Message);

                return false;
            }
        }

        static void UpgradeRepositoriesDb(
            uint orgId,
            List<IUpgrade> upgrades,
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles,
            ShareFolder shareFolder)
        {
            int databaseVersion = DatalayerFs.Upgrades.ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoriesInfoFile(orgId));

            if (databaseVersion == CurrentDatabaseVersion)
                return;

            // Example: stored version 1 and one step targeting 2, so the step runs and, if it
            // returns true, version 2 is recorded. A step returning false is passed over and its
            // target is not recorded, but later steps still run.
            foreach (IUpgrade upgrade in upgrades)
            {
                if (upgrade.TargetDatabaseVersion <= databaseVersion)
                    continue;

                if (!upgrade.UpgradeRepositories(orgId, storageFiles, shareFolder))
                    continue;

                databaseInfo.SetRepositoriesDatabaseVersion(
                    orgId,
                    upgrade.TargetDatabaseVersion);

                mLog.DebugFormat("Repositories database upgraded to version {0}.",
                    upgrade.TargetDatabaseVersion);
            }
        }

        static void UpgradeRepositoryDb(
            uint orgId,
            RepId repId,
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles,
            ShareFolder shareFolder,
            List<IUpgrade> upgrades)
        {
            int databaseVersion = DatalayerFs.Upgrades.ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoryInfoFile(orgId, repId));

            if (databaseVersion == CurrentDatabaseVersion)
                return;

            foreach (IUpgrade upgrade in upgrades)
            {
                if (upgrade.TargetDatabaseVersion <= databaseVersion)
                    continue;

                if (!upgrade.UpgradeRepository(orgId, repId, storageFiles, shareFolder))
                    continue;

                databaseInfo.SetRepositoryDatabaseVersion(
                    orgId,
                    repId,
                    upgrade.TargetDatabaseVersion);

                mLog.DebugFormat("Repository {0} upgraded to version {1}.",
                    repId, upgrade.TargetDatabaseVersion);
            }
        }

        /// <summary>
        /// Installations with up to REPOS_THRESHOLD_TO_SKIP_UPGRADE repositories always get the
        /// per-repository pass; larger ones skip it only once the Jet version file holds the
        /// current version.
        /// </summary>
        static bool IsBackendUpgradeNeeded(int repsCount, StorageFilePaths filePaths)
        {
            if (repsCount <= REPOS_THRESHOLD_TO_SKIP_UPGRADE)
                return true;

            int jetVersion = JetVersion.Read(filePaths);
            if (jetVersion == CurrentDatabaseVersion)
                return false;

            return true;
        }

        static bool IsRepositoryUpgradeNeeded(
            uint orgId,
            RepId repId,
            IDatabaseInfo databaseInfo,
            StorageFiles storageFiles)
        {
            int databaseVersion = DatalayerFs.Upgrades.ReadDbVersion.FromInfoFile(
                storageFiles.GetRepositoryInfoFile(orgId, repId));

            // A stored version above the current one also counts as upgraded.
            return databaseVersion < CurrentDatabaseVersion;
        }

        readonly object mJetVersionInitLock = new object();

        readonly StorageFiles mStorageFiles;

        readonly IDatabaseInfo mDatabaseInfo;

        readonly List<IUpgrade> mUpgrades;

        ShareFolder mShareFolder;

        const int REPOS_THRESHOLD_TO_SKIP_UPGRADE = 500;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
