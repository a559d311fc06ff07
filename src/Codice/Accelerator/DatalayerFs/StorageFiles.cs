/*
 * Turns organization and namespace ids into storage file objects: StorageFilePaths gives the path,
 * and the kind of file decides where the object comes from. Namespaces files come from the
 * memory-mapped cache, names and id files from the locked files cache, and values and keys index
 * files from GetStreamWriteFile, which keeps one instance per path. The jet mode and share folder
 * passed to the constructor feed both caches and decide how stream-written files coordinate with
 * other instances.
 */
using System.Collections.Generic;
using System.IO;

using Codice.CM.Server;
using Codice.LogWrapper;

using DatalayerFs;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// Hands out the key-value storage files per organization and namespace, through the caches
    /// of the main storage for memory-mapped and locked files. Values and keys index files are
    /// stream-written files, cached here by path and created on first use.
    /// </summary>
    public class StorageFiles
    {
        public StorageFilePaths Paths { get { return mFilePaths; } }

        /// <summary>
        /// Both caches are built from the same jet mode, share folder and alert topic, so every
        /// cached file follows the same sharing rules.
        /// </summary>
        public StorageFiles(
            StorageFilePaths filePaths,
            JetMode jetMode,
            ShareFolder shareFolder,
            bool bUseOrganizations,
            IActiveAlertTopic metadataAlertTopic)
        {
            mFilePaths = filePaths;
            mJetMode = jetMode;
            mShareFolder = shareFolder;
            UseOrganizations = bUseOrganizations;

            mMemoryFilesCache = new MemoryMappedStorageFilesCache(jetMode, shareFolder, metadataAlertTopic);
            mLockedFilesCache = new LockedStorageFilesCache(jetMode, shareFolder, metadataAlertTopic);
        }

        internal bool UseOrganizations { get; }

        /// <summary>
        /// Closes what the memory-mapped cache holds. Stream-written files keep no mapping open
        /// between operations.
        /// </summary>
        public void CloseAllFiles()
        {
            // TickCount wraps around, but the unchecked subtraction of two int values still gives
            // the elapsed milliseconds for any interval under about 24 days.
            int start = System.Environment.TickCount;
            mMemoryFilesCache.CloseAllFiles();
            mLog.DebugFormat("Accelerator closed all files in {0} ms", System.Environment.TickCount - start);
        }

        public IMemoryMappedStorageFile GetNamespacesFile(uint orgId)
        {
            return mMemoryFilesCache.Get(mFilePaths.GetNamespacesFile(orgId),
                NamespacesFileSerializer.kFileSerializerType,
                NamespacesFileSerializer.kMaxRowSize,
                mFilePaths.GetBaseDirectory());
        }

        public LockedStorageFile GetNamespaceNamesFile(uint orgId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetNamespaceNamesFile(orgId),
                NamespaceNamesFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// Takes no orgId because the path always comes from organization 0's folder, so all
        /// organizations share this one locked file.
        /// </summary>
        public LockedStorageFile GetNamespacesObjectIdFile()
        {
            return mLockedFilesCache.Get(mFilePaths.GetNamespacesObjectIdFile(),
                ObjectIdFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        /// <summary>
        /// Uses the same serializer type as the namespaces object id file, so Sequences can read
        /// and write both the same way.
        /// </summary>
        public LockedStorageFile GetNamespaceValueIdFile(uint orgId, uint namespaceId)
        {
            return mLockedFilesCache.Get(mFilePaths.GetNamespaceValueIdFile(orgId, namespaceId),
                ObjectIdFileSerializer.kFileSerializerType,
                mFilePaths.GetBaseDirectory());
        }

        public StreamWriteMemoryMappedFile GetNamespaceValuesFile(uint orgId, uint namespaceId)
        {
            return GetStreamWriteFile(
                mFilePaths.GetNamespaceValuesFile(orgId, namespaceId),
                ValuesFileSerializer.kFileSerializerType,
                ValuesFileSerializer.kMaxRowSize);
        }

        public StreamWriteMemoryMappedFile GetNamespaceKeysIndexFile(uint orgId, uint namespaceId)
        {
            return GetStreamWriteFile(
                mFilePaths.GetNamespaceKeysIndexFile(orgId, namespaceId),
                KeysIndexFileSerializer.kFileSerializerType,
                KeysIndexFileSerializer.kMaxRowSize);
        }

        /// <summary>
        /// Only the first call for a path uses fsVersion and structSize; later calls return the
        /// cached instance whatever they pass.
        /// </summary>
        StreamWriteMemoryMappedFile GetStreamWriteFile(string path, short fsVersion, int structSize)
        {
            // Lookup, creation and build all run under this lock, so two threads asking for the
            // same path get one instance and only one of them creates the file.
            lock (mStreamWriteFiles)
            {
                StreamWriteMemoryMappedFile result;
                if (mStreamWriteFiles.TryGetValue(path, out result))
                    return result;

                // If Create throws, the exception is ignored only when the file exists by then,
                // for example because another process created it after the check; otherwise it is
                // rethrown.
                if (!File.Exists(path))
                {
                    try
                    {
                        MemoryMappedStorageFile.Create(path, fsVersion);
                        mLog.DebugFormat("Created StreamWriteMemoryMappedFile '{0}'", path);
                    }
                    catch
                    {
                        // other process could be creating it.
                        if (!File.Exists(path))
                            throw;
                    }
                }

                // In MultiInstance mode, edition control, last write control and lock paths
                // derived from the file path are passed so the file can be coordinated with other
                // instances; other modes need only the path, version and row size.
                result = mJetMode == JetMode.MultiInstance
                    ? StreamWriteMemoryMappedFile.BuildForMultiInstance(
                        path, fsVersion, structSize,
                        mShareFolder.GetEditionControlPathFromJetFilePath(path),
                        mShareFolder.GetLastWriteControlPathFromJetFilePath(path),
                        mShareFolder.GetLockPathFromJetFilePath(path))
                    : StreamWriteMemoryMappedFile.Build(path, fsVersion, structSize);

                // Entries are never removed, so each instance lives as long as this object.
                mStreamWriteFiles.Add(path, result);
                return result;
            }
        }

        readonly StorageFilePaths mFilePaths;
        readonly JetMode mJetMode;
        readonly ShareFolder mShareFolder;
        readonly MemoryMappedStorageFilesCache mMemoryFilesCache;
        readonly LockedStorageFilesCache mLockedFilesCache;
        readonly Dictionary<string, StreamWriteMemoryMappedFile> mStreamWriteFiles =
            new Dictionary<string, StreamWriteMemoryMappedFile>();

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
