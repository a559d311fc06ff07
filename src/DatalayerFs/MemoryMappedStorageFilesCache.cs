/*
 * Caches one IMemoryMappedStorageFile per path under a single lock and is also where those files
 * are closed and dropped. Get creates the file on disk when it is missing before building it;
 * TryGet returns null instead. Both pass the jet mode, ShareFolder and upgrades straight to
 * MemoryMappedStorageFile.Build, so the choice of variant and any upgrade are decided there rather
 * than here. Each Close method takes the same lock, closes every matching file and then removes
 * its entry, so the next Get or TryGet for that path builds a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;
using Codice.LogWrapper;

using static DatalayerFs.Upgrades.UpgradeFile;

namespace DatalayerFs
{
    internal class MemoryMappedStorageFilesCache
    {
        JetMode mJetMode;
        ShareFolder mShareFolder;
        IActiveAlertTopic mMetadataAlertTopic;
        readonly object mLock = new object();
        readonly Dictionary<string, IMemoryMappedStorageFile> mCache =
            new Dictionary<string, IMemoryMappedStorageFile>();

        internal MemoryMappedStorageFilesCache(
            JetMode jetMode,
            ShareFolder shareFolder,
            IActiveAlertTopic metadataAlertTopic)
        {
            mJetMode = jetMode;
            mShareFolder = shareFolder;
            mMetadataAlertTopic = metadataAlertTopic;
        }

        internal IMemoryMappedStorageFile Get(
            string path,
            short fsVersion,
            int structSize,
            string jetBasePath,
            IList<IUpgradeVersion> upgrades = null)
        {
            lock (mLock)
            {
                IMemoryMappedStorageFile result;
                if (mCache.TryGetValue(path, out result))
                    return result;

                // The file is built and cached whether or not it was created here; the result of
                // this call only decides the debug log line.
                if (MemoryMappedStorageFile.TryCreateFileIfDoesNotExist(
                        path, fsVersion, jetBasePath))
                {
                    mLog.DebugFormat(
                        "Created MemoryMappedStorageFile '{0}'", path);
                }

                result = MemoryMappedStorageFile.Build(
                    path, fsVersion, structSize, mJetMode, mShareFolder, upgrades,
                    mMetadataAlertTopic);

                mCache.Add(path, result);
                return result;
            }
        }

        internal IMemoryMappedStorageFile TryGet(
            string path,
            short fsVersion,
            int structSize,
            string jetBasePath,
            IList<IUpgradeVersion> upgrades = null)
        {
            lock (mLock)
            {
                IMemoryMappedStorageFile result;
                if (mCache.TryGetValue(path, out result))
                    return result;

                // A missing file is neither created nor cached, so a later TryGet looks at the
                // disk again.
                if (!File.Exists(path))
                    return null;

                result = MemoryMappedStorageFile.Build(
                    path, fsVersion, structSize, mJetMode, mShareFolder, upgrades,
                    mMetadataAlertTopic);

                mCache.Add(path, result);
                return result;
            }
        }

        internal void CloseAllFiles()
        {
            lock (mLock)
            {
                foreach (IMemoryMappedStorageFile file in mCache.Values)
                    file.Close();
                // Entries are cleared after all files are closed, leaving the cache empty for
                // later Get calls.
                mCache.Clear();
            }
        }

        internal void CloseAllOrganizationFiles(uint orgId)
        {
            // An orgId of 0 closes nothing and returns at once.
            if (orgId == 0)
                return;

            // Matches a whole directory segment bounded by separators. On a system using '/',
            // orgId 7 gives "/org_7/", so a path under "/org_70/" does not match.
            string pattern = string.Format(
                "{0}org_{1}{0}", Path.DirectorySeparatorChar, orgId);

            lock (mLock)
            {
                // Keys are collected first and removed in a second loop because a Dictionary
                // cannot be changed while its keys are being enumerated.
                HashSet<string> pathsToDelete = new HashSet<string>();
                foreach (string path in mCache.Keys)
                {
                    if (!path.Contains(pattern))
                        continue;

                    pathsToDelete.Add(path);
                }

                foreach (string pathToDelete in pathsToDelete)
                {
                    mCache[pathToDelete].Close();
                    mCache.Remove(pathToDelete);
                }
            }
        }

        internal void CloseFile(string path)
        {
            lock (mLock)
            {
                IMemoryMappedStorageFile file;
                if (!mCache.TryGetValue(path, out file))
                    return;

                file.Close();
                mCache.Remove(path);
            }
        }

        internal void CloseAllFilesInDirectory(string directoryPath)
        {
            lock (mLock)
            {
                List<string> pathsToDelete = new List<string>();
                foreach (string path in mCache.Keys)
                {
                    // Matches by string prefix only, unlike the org pattern above, which has
                    // separators on both sides. Whether directoryPath ends with a separator
                    // decides if sibling names sharing the prefix match as well.
                    if (!path.StartsWith(directoryPath))
                        continue;

                    // Closing during the loop is allowed because it only reads the dictionary;
                    // removal waits for the second loop.
                    mCache[path].Close();
                    pathsToDelete.Add(path);
                }

                foreach (string pathToDelete in pathsToDelete)
                    mCache.Remove(pathToDelete);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
