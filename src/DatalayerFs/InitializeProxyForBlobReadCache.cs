/*
 * Sets up the on-disk blob read cache. It loads the LRU record from a file in the cache folder,
 * then starts background workers that save that record, trim the cache content and rebuild the
 * record from disk, and finally builds a Proxy over the same folder. One LRU instance is shared by
 * every worker and the proxy. On multi-instance servers, the save and clean workers also share one
 * lock and one reset-control file.
 */
using System.IO;

using Codice.CM.PlasticCacheServer;
using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs
{
    internal static class InitializeProxyForBlobReadCache
    {
        const string OBJECT_STORE_READ_CACHE_LRU_FILE_NAME = "proxy-lru.dat";
        const string LRU_PROXY_LOCK_NAME = "proxy-lru";

        internal static Proxy Init(
            FsConf fsConf,
            ShareFolder shareFolder,
            out ProxyLeastRecentlyUsed lru,
            out AutoSaveStoreProxyLeastRecentlyUsed autoSaveLru,
            out AutoCleanCacheContent autoCleanCache,
            out AutoRefreshProxyLeastRecentlyUsedFromDisk autoRefreshLru)
        {
            lru = new ProxyLeastRecentlyUsed();

            string lruFilePath = Path.Combine(fsConf.CloudBlobReadCachePath, OBJECT_STORE_READ_CACHE_LRU_FILE_NAME);

            // The LRU is filled from the saved file before any worker starts, so the workers begin
            // from the persisted state.
            StoreProxyLeastRecentlyUsed.FromDisk(lruFilePath, lru);

            // These stay null on a single-instance server, and the save and clean workers then
            // receive null for both.
            ILock proxyLruSaveLock = null;

            MultiInstanceResetControlFile proxyLruSaveResetControl = null;

            // init happens before any project context exists, hence shared storage id 0.
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                proxyLruSaveLock = new MultiInstanceLock(shareFolder.GetOrganizationLockPathForObject(0, LRU_PROXY_LOCK_NAME));

                proxyLruSaveResetControl = new MultiInstanceResetControlFile(shareFolder.GetControlPathForCache(0, LRU_PROXY_LOCK_NAME));
            }

            autoSaveLru = AutoSaveStoreProxyLeastRecentlyUsed.StartNew(
                lruFilePath,
                lru,
                fsConf.CloudBlobReadCacheLruAutoSavePeriod,
                proxyLruSaveLock,
                proxyLruSaveResetControl);

            // The long literal keeps the product in 64-bit range, e.g. 10 GB becomes 10 ×
            // 1073741824 = 10737418240 bytes.
            long cloudBlobReadCacheMaxSizeInBytes =
                fsConf.CloudBlobReadCacheMaxSizeInGb * 1073741824L;

            autoCleanCache = AutoCleanCacheContent.StartNew(
                fsConf.CloudBlobReadCachePath,
                cloudBlobReadCacheMaxSizeInBytes,
                fsConf.CloudBlobReadCacheMinFreeDiskPercentage,
                fsConf.CloudBlobReadCacheFreePercentageIfTooBig,
                lruFilePath, lru,
                fsConf.CloudBlobReadCacheLruSizeLimitCleanPeriod,
                fsConf.CloudBlobReadCacheLruOutOfDiskCleanPeriod,
                fsConf.CloudBlobReadCacheLruTmpFilesCleanPeriod,
                fsConf.CloudBlobReadCacheLruTmpFilesGracePeriod,
                proxyLruSaveLock,
                proxyLruSaveResetControl);

            autoRefreshLru = AutoRefreshProxyLeastRecentlyUsedFromDisk.StartNew(
                fsConf.CloudBlobReadCachePath,
                lru,
                fsConf.CloudBlobReadCacheLruRebuildFromDiskPeriod);

            // The proxy is built last and receives the already running clean worker along with the
            // shared LRU.
            return Proxy.Build(
                fsConf.CloudBlobReadCachePath,
                lru,
                autoCleanCache);
        }
    }
}
