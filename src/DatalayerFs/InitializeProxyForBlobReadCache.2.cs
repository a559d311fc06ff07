/*
 * Builds the blob read cache proxy over CloudBlobReadCachePath and starts the background tasks
 * that keep up its least-recently-used index. The index is loaded from proxy-lru.dat and then
 * shared by the auto-save, auto-clean and auto-refresh tasks and by the proxy, which also gets the
 * cleaner. The tasks are returned through out parameters so the caller can control them.
 */
using System.IO;

using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;

namespace DatalayerFs
{
    internal static class InitializeProxyForBlobReadCache
    {
        internal static Proxy Init(
            FsConf fsConf,
            ShareFolder shareFolder,
            out ProxyLeastRecentlyUsed lru,
            out AutoSaveStoreProxyLeastRecentlyUsed autoSaveLru,
            out AutoCleanCacheContent autoCleanCache,
            out AutoRefreshProxyLeastRecentlyUsedFromDisk autoRefreshLru)
        {
            // The index is loaded before any task starts, so each task begins with the saved
            // entries.
            lru = new ProxyLeastRecentlyUsed();

            string lruPath = Path.Combine(
                fsConf.CloudBlobReadCachePath,
                "proxy-lru.dat");

            LoadLruCacheFromDisk.Run(lruPath, lru);

            ILock distributedLock = null;
            MultiInstanceResetControlFile resetControlFile = null;

            // On a multi-instance server, the saver and the cleaner share a lock and a reset
            // control file under organization 0's "proxy-lru" paths. On a single instance both are
            // passed as null.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                distributedLock = new MultiInstanceLock(
                    shareFolder.GetOrganizationLockPathForObject(
                        0,
                        "proxy-lru"));

                resetControlFile = new MultiInstanceResetControlFile(
                    shareFolder.GetControlPathForCache(
                        0,
                        "proxy-lru"));
            }

            autoSaveLru = AutoSaveStoreProxyLeastRecentlyUsed.StartNew(
                lruPath,
                lru,
                fsConf.CloudBlobReadCacheLruAutoSavePeriod,
                distributedLock,
                resetControlFile);

            // Example: a 10 GB setting gives 10 × 1,073,741,824 = 10,737,418,240 bytes. ONE_GB is
            // a long, so the product is computed in 64 bits.
            long sizeLimit = fsConf.CloudBlobReadCacheMaxSizeInGb * ONE_GB;

            autoCleanCache = AutoCleanCacheContent.StartNew(
                fsConf.CloudBlobReadCachePath,
                sizeLimit,
                fsConf.CloudBlobReadCacheMinFreeDiskPercentage,
                fsConf.CloudBlobReadCacheFreePercentageIfTooBig,
                lruPath,
                lru,
                fsConf.CloudBlobReadCacheLruSizeLimitCleanPeriod,
                fsConf.CloudBlobReadCacheLruOutOfDiskCleanPeriod,
                fsConf.CloudBlobReadCacheLruTmpFilesCleanPeriod,
                fsConf.CloudBlobReadCacheLruTmpFilesGracePeriod,
                distributedLock,
                resetControlFile);

            autoRefreshLru = AutoRefreshProxyLeastRecentlyUsedFromDisk.StartNew(
                fsConf.CloudBlobReadCachePath,
                lru,
                fsConf.CloudBlobReadCacheLruRebuildFromDiskPeriod);

            return Proxy.Build(
                fsConf.CloudBlobReadCachePath,
                lru,
                autoCleanCache);
        }

        const long ONE_GB = 1024L * 1024 * 1024;
    }
}
