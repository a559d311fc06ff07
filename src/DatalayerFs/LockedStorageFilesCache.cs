/*
 * Keeps one LockedStorageFile per path. Each one is built lazily on first request and then handed
 * back to every later caller, with all of this done under a single lock. Get may create the file
 * on disk first, while TryGet returns null when the file is absent. Both take the upgrading build
 * only when upgrades are given and the file was not just created. The instance-mode flag set in
 * the constructor decides whether the multi-instance variant is built, and that variant also needs
 * the last-write-control and lock paths that ShareFolder derives from the file path.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;
using Codice.LogWrapper;

using static DatalayerFs.Upgrades.UpgradeFile;

namespace DatalayerFs
{
    internal class LockedStorageFilesCache
    {
        bool mbIsMultiInstanceMode;
        ShareFolder mShareFolder;
        IActiveAlertTopic mMetadataAlertTopic;
        /// <summary>
        /// Guards mCache. Every lookup, build and insert happens inside this lock, so two callers
        /// asking for the same path get the same instance and Add never meets a duplicate key.
        /// </summary>
        private readonly object mLock = new object();
        readonly Dictionary<string, LockedStorageFile> mCache =
            new Dictionary<string, LockedStorageFile>();

        internal LockedStorageFilesCache(
            JetMode mode,
            ShareFolder shareFolder,
            IActiveAlertTopic metadataAlertTopic)
        {
            mbIsMultiInstanceMode = mode == JetMode.MultiInstance;
            mShareFolder = shareFolder;
            mMetadataAlertTopic = metadataAlertTopic;
        }

        internal LockedStorageFile Get(
            string path, short fsVersion, string jetBasePath, bool skipCreation = false,
            IList<IUpgradeVersion> upgrades = null)
        {
            lock (mLock)
            {
                LockedStorageFile result;
                if (mCache.TryGetValue(path, out result))
                    return result;

                // With skipCreation set, no file is created and bJustCreated stays false, so the
                // file is treated as already existing and any upgrades given still apply.
                bool bJustCreated = !skipCreation &&
                    LockedStorageFile.TryCreateFileIfDoesNotExist(path, fsVersion, jetBasePath);
                                
                if (bJustCreated)
                {
                    mLog.DebugFormat(
                        "Created LockedStorageFile '{0}'", path);
                }

                // A file created by this very call skips the upgrade path even when upgrades were
                // passed. Only a file that already existed, or one left uncreated because of
                // skipCreation, goes through BuildUpgradingVersion.
                result = bJustCreated || upgrades == null ?
                    Build(path, fsVersion) : 
                    BuildUpgradingVersion(path, fsVersion, upgrades);

                mCache.Add(path, result);
                return result;
            }
        }

        internal LockedStorageFile TryGet(
            string path, short fsVersion, string jetBasePath, IList<IUpgradeVersion> upgrades = null)
        {
            lock (mLock)
            {
                LockedStorageFile result;
                if (mCache.TryGetValue(path, out result))
                    return result;

                // Unlike Get, a missing file is neither created nor cached here, so a later call
                // checks the disk again.
                if (!File.Exists(path))
                    return null;

                result = upgrades == null ?
                    Build(path, fsVersion) :
                    BuildUpgradingVersion(path, fsVersion, upgrades);

                mCache.Add(path, result);
                return result;
            }
        }

        LockedStorageFile Build(string path, short fsVersion)
        {
            if (!mbIsMultiInstanceMode)
                return LockedStorageFile.Build(path, fsVersion, mMetadataAlertTopic);

            // Multi-instance mode also needs the last-write-control and lock paths, both derived
            // by ShareFolder from the same file path.
            return LockedStorageFile.BuildForMultiInstance(
                path, fsVersion,
                mShareFolder.GetLastWriteControlPathFromJetFilePath(path),
                mShareFolder.GetLockPathFromJetFilePath(path), mMetadataAlertTopic);
        }

        LockedStorageFile BuildUpgradingVersion(
            string path, short fsVersion, IList<IUpgradeVersion> upgrades)
        {
            if (!mbIsMultiInstanceMode)
                return LockedStorageFile.BuildUpgradingVersion(path, fsVersion, upgrades, mMetadataAlertTopic);

            return LockedStorageFile.BuildForMultiInstanceUpgradingVersion(
                path, fsVersion,
                mShareFolder.GetLastWriteControlPathFromJetFilePath(path),
                mShareFolder.GetLockPathFromJetFilePath(path), upgrades, mMetadataAlertTopic);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
