/*
 * Builds and owns the filesystem data layer: storage files, sequences, a namespace cache, a lock
 * for creating namespaces and, when configured, a blob read cache and cloud storage workers. Build
 * parses or takes an FsConf, publishes the global ShareFolder, creates StorageFiles, then runs the
 * constructor and creates the base directory. The Get methods return new query and store objects
 * that share this instance's state. The blob variants switch to cloud classes when a write cache
 * path is set. CloseAllFiles stops the background workers, waits a bounded time, then disposes the
 * cloud clients, throttles, HTTP clients and storage files.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Codice.Accelerator.Data;
using Codice.Accelerator.DatalayerFs.Caches;
using Codice.Accelerator.DatalayerFs.Cloud;
using Codice.CM.Common;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils.Buffers;
using DatalayerFs;
using DatalayerFs.Cloud;
using JetBrains.Annotations;

using CloudBlobQuery = Codice.Accelerator.DatalayerFs.Cloud.CloudBlobQuery;
using CloudBlobStore = Codice.Accelerator.DatalayerFs.Cloud.CloudBlobStore;

namespace Codice.Accelerator.DatalayerFs
{
    /// <summary>
    /// Single holder of the shared storage state. Every store and query it hands out works on the
    /// same StorageFiles, sequences and namespace cache.
    /// </summary>
    public class FsDatalayer
    {
        internal FsConf FsConf
        {
            get { return mFsConf; }
        }

        [NotNull]
        public static FsDatalayer BuildFromFsConf(
            [NotNull] string fsConfPath,
            [NotNull] IActiveAlertChannel activeAlertChannel)
        {
            // The default storage directory path is passed to the parser along with the
            // configuration file path.
            FsConf fsConf = FsConfParser.ParseFile(fsConfPath, DefaultJetStorageDirectoryPath.Get());
            return Build(fsConf, activeAlertChannel);
        }

        [NotNull]
        public static FsDatalayer Build(
            [NotNull] FsConf config,
            [NotNull] IActiveAlertChannel activeAlertChannel)
        {
            FsConfParser.LogConfiguration(config);

            // The folder is built from the configured base, share base, prefix and suffix. It is
            // then set globally before any other component is constructed, so they can see it.
            ShareFolder shareFolder = ShareFolder.Build(config.BasePath, config.ShareBasePath, config.Prefix, config.Suffix);
            ShareFolder.Set(shareFolder);

            StorageFilePaths storageFilePaths = new StorageFilePaths(config.BasePath);
            IActiveAlertTopic topic = activeAlertChannel.CreateTopic("Accelerator metadata");
            // The instance mode comes from ServerConf: multi-instance servers get
            // JetMode.MultiInstance. Alerts go to a topic named "Accelerator metadata".
            StorageFiles storageFiles = new StorageFiles(
                storageFilePaths,
                ServerConf.Get().IsMultiInstanceServer() ? JetMode.MultiInstance : JetMode.SingleInstance,
                shareFolder,
                config.UseOrganizations,
                topic);

            // Initialize runs after the constructor, so the base directory is created only after
            // all components and background workers exist.
            FsDatalayer instance = new FsDatalayer(config, storageFiles, shareFolder, activeAlertChannel);
            instance.Initialize();

            return instance;
        }

        /// <summary>
        /// Every worker field may be null when its feature is not configured, so each one is
        /// checked before it is stopped.
        /// </summary>
        public void CloseAllFiles()
        {
            List<Task> shutdownTasks = new List<Task>();

            if (mAutoSaveLru != null)
                shutdownTasks.Add(mAutoSaveLru.StopAsync());
            if (mAutoRefreshLru != null)
                shutdownTasks.Add(mAutoRefreshLru.StopAsync());
            if (mAutoCleanCache != null)
                shutdownTasks.Add(mAutoCleanCache.StopAsync());
            // The upload and delete workers are stopped directly with a one-second TimeSpan each.
            // They are not part of the awaited task list.
            if (mUploadWriteCacheToCloud != null)
                mUploadWriteCacheToCloud.Stop(TimeSpan.FromSeconds(1));
            if (mDeleteBlobsFromCloud != null)
                mDeleteBlobsFromCloud.Stop(TimeSpan.FromSeconds(1));

            // wait for ALL of them to stop
            Task.WhenAny(
                Task.WhenAll(shutdownTasks.ToArray()),
                Task.Delay(TimeSpan.FromSeconds(30))).GetAwaiter().GetResult();

            // Reached when all the auto-save, auto-refresh and auto-clean tasks finish or 30
            // seconds pass, whichever comes first. For example, a task hung for 40 seconds lets
            // disposal start at 30.
            if (mDisposableCloudClient != null)
                mDisposableCloudClient.Dispose();
            if (mCloudGlobalBlobThrottle != null)
                mCloudGlobalBlobThrottle.Dispose();
            if (mCloudUploadBlobThrottle != null)
                mCloudUploadBlobThrottle.Dispose();
            if (mCloudDownloadBlobThrottle != null)
                mCloudDownloadBlobThrottle.Dispose();
            if (mCloudDeleteBlobThrottle != null)
                mCloudDeleteBlobThrottle.Dispose();

            // Disposes every HTTP client that BuildCloudProviderCapabilities added to this list.
            // Storage files are closed last.
            mHttpClients.ForEach(client => client.Dispose());
            mStorageFiles.CloseAllFiles();
        }

        /// <summary>
        /// Clears the namespace cache shared by every namespace store and query built from this
        /// instance.
        /// </summary>
        public void ResetCaches()
        {
            mNamespaceCache.ClearAllForTesting();
        }

        public ProxyLeastRecentlyUsed GetLruCache()
        {
            return mLru;
        }

        /// <summary>
        /// Passed to BuildCloudProviderCapabilities to collect the HTTP clients it creates, so
        /// CloseAllFiles can dispose them.
        /// </summary>
        private readonly List<HttpClient> mHttpClients = new List<HttpClient>();

        private FsDatalayer(
            FsConf fsConf,
            StorageFiles storageFiles,
            ShareFolder shareFolder,
            IActiveAlertChannel activeAlertChannel)
        {
            mFsConf = fsConf;
            mStorageFiles = storageFiles;
            mShareFolder = shareFolder;
            mSequences = new Sequences(storageFiles);
            mNamespaceCache = NamespaceCache.Build(storageFiles, shareFolder, ServerConf.Get().IsMultiInstanceServer());
            // In multi-instance mode the namespace creation lock is built on the share folder
            // under the name "create_namespace", so the instances share it. Otherwise a
            // single-instance lock is used.
            mNamespaceCreationLock = ServerConf.Get().IsMultiInstanceServer()
                ? LockPerOrganization.BuildForMultiInstance("create_namespace", shareFolder)
                : LockPerOrganization.BuildForSingleInstance();

            // The read cache proxy, the LRU and its auto-save, auto-clean and auto-refresh workers
            // exist only when CloudBlobReadCachePath is set. Otherwise these fields stay null.
            if (!string.IsNullOrEmpty(fsConf.CloudBlobReadCachePath))
            {
                mProxy = InitializeProxyForBlobReadCache.Init(fsConf, shareFolder,
                    out mLru, out mAutoSaveLru, out mAutoCleanCache, out mAutoRefreshLru);
            }

            // The four throttles are built when at least one provider setting is present: the
            // Azure connection string, the S3 access key id, the Google bucket or the Tencent
            // secret id. With none of them, null throttles are passed on.
            if (!(string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure)
                && string.IsNullOrEmpty(fsConf.CloudAccessKeyId_S3)
                && string.IsNullOrEmpty(fsConf.CloudBucket_Google)
                && string.IsNullOrEmpty(fsConf.CloudSecretId_Tencent)))
            {
                mCloudGlobalBlobThrottle = BuildThrottle.Build(fsConf.CloudGlobalBlobThrottle, "global");
                mCloudUploadBlobThrottle = BuildThrottle.Build(fsConf.CloudUploadBlobThrottle, "upload");
                mCloudDownloadBlobThrottle = BuildThrottle.Build(fsConf.CloudDownloadBlobThrottle, "download");
                mCloudDeleteBlobThrottle = BuildThrottle.Build(fsConf.CloudDeleteBlobThrottle, "delete");
            }

            // Fills the cloud client and the download, upload, delete, exists, size,
            // orphan-cleanup and prefix delegates from the configuration. Only some of them are
            // kept in fields.
            BuildCloudProviderCapabilities.Build(
                fsConf,
                mCloudGlobalBlobThrottle, mCloudUploadBlobThrottle, mCloudDownloadBlobThrottle, mCloudDeleteBlobThrottle,
                null, mHttpClients, true,
                out mDisposableCloudClient, out mDownloadFromCloud, out var uploadToCloud, out var deleteFromCloud, out var existOnCloud, out var getSizeOnCloud,
                out var cleanupOrphansOnCloud, out mCalculateOrgIdRepIdPrefix);

            // A write cache needs an upload capability. The assert fails when no cloud provider
            // produced one.
            if (!string.IsNullOrEmpty(fsConf.CloudBlobWriteCachePath))
            {
                CmAssert.AssertIsNotNull(uploadToCloud, "Cloud storage is not configured");
                mUploadWriteCacheToCloud = UploadWriteCacheToCloud.StartNew(
                    fsConf.CloudBlobWriteCachePath,
                    mProxy,
                    uploadToCloud,
                    true);
            }

            // Delete requests are stored under this path and handled by a background worker. That
            // worker needs a delete capability from the cloud provider.
            if (!string.IsNullOrEmpty(fsConf.CloudBlobDeleteRequestsStoragePath))
            {
                CmAssert.AssertIsNotNull(deleteFromCloud, "Cloud storage is not configured");
                mDeleteBlobsFromCloud = DeleteBlobsFromCloud.StartNew(
                    fsConf.CloudBlobDeleteRequestsStoragePath,
                    deleteFromCloud,
                    activeAlertChannel.CreateTopic("Delete blobs from Cloud"));
            }
        }

        internal StorageFilePaths GetStorageFilePaths()
        {
            return mStorageFiles.Paths;
        }

        public IKeyValueQuery GetKeyValueQuery()
        {
            return new KeyValueQuery(mSequences, mStorageFiles);
        }

        public IKeyValueStore GetKeyValueStore()
        {
            return new KeyValueStore(mStorageFiles);
        }

        public INamespaceStore GetNamespaceStore()
        {
            return new NamespaceStore(mSequences, mStorageFiles, mNamespaceCache, mNamespaceCreationLock);
        }

        public INamespaceQuery GetNamespaceQuery()
        {
            return new NamespaceQuery(mNamespaceCache);
        }

        /// <summary>
        /// The choice depends only on CloudBlobWriteCachePath: when it is set, blobs are read
        /// through the proxy and cloud download. Otherwise they are read from local namespace blob
        /// folders.
        /// </summary>
        public IBlobQuery GetBlobQuery()
        {
            if (!string.IsNullOrEmpty(mFsConf.CloudBlobWriteCachePath))
                return new CloudBlobQuery(mProxy, mDownloadFromCloud, mFsConf.CloudBlobWriteCachePath);

            return new BlobQuery(
                mStorageFiles.Paths.GetNamespaceBlobsFolder,
                FlexibleBufferPool.Shared);
        }

        /// <summary>
        /// Uses the same rule as GetBlobQuery, so the query and the store always use the same
        /// backend for a given configuration.
        /// </summary>
        public IBlobStore GetBlobStore()
        {
            if (!string.IsNullOrEmpty(mFsConf.CloudBlobWriteCachePath))
            {
                return new CloudBlobStore(
                    mFsConf.ServerId,
                    mFsConf.CloudBlobWriteCachePath,
                    FlexibleBufferPool.Shared,
                    mUploadWriteCacheToCloud,
                    mDeleteBlobsFromCloud,
                    mCalculateOrgIdRepIdPrefix,
                    mProxy);
            }

            return new BlobStore(
                mStorageFiles.Paths.GetNamespaceBlobsFolder,
                FlexibleBufferPool.Shared);
        }

        private void Initialize()
        {
            EnsureDbDirectoryExists();
        }

        /// <summary>
        /// Creates the base directory of the storage paths when it does not exist yet.
        /// </summary>
        private void EnsureDbDirectoryExists()
        {
            if (!System.IO.Directory.Exists(mStorageFiles.Paths.GetBaseDirectory()))
                System.IO.Directory.CreateDirectory(mStorageFiles.Paths.GetBaseDirectory());
        }

        private readonly FsConf mFsConf;
        private readonly StorageFiles mStorageFiles;
        private readonly ISequences mSequences;
        private readonly NamespaceCache mNamespaceCache;
        private readonly ShareFolder mShareFolder;
        private readonly Proxy mProxy;
        private readonly ILockPerOrganization mNamespaceCreationLock;
        private readonly ProxyLeastRecentlyUsed mLru;
        private readonly AutoSaveStoreProxyLeastRecentlyUsed mAutoSaveLru;
        private readonly AutoCleanCacheContent mAutoCleanCache;
        private readonly AutoRefreshProxyLeastRecentlyUsedFromDisk mAutoRefreshLru;
        private readonly UploadWriteCacheToCloud mUploadWriteCacheToCloud;
        private readonly DeleteBlobsFromCloud mDeleteBlobsFromCloud;
        private readonly IDownloadFromCloud mDownloadFromCloud;
        private readonly Func<string, UInt32, RepId, string> mCalculateOrgIdRepIdPrefix;
        private readonly IDisposable mDisposableCloudClient;
        private readonly Throttle mCloudGlobalBlobThrottle;
        private readonly Throttle mCloudUploadBlobThrottle;
        private readonly Throttle mCloudDownloadBlobThrottle;
        private readonly Throttle mCloudDeleteBlobThrottle;

        private static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
