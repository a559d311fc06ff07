/*
 * Holds the file storage layer's settings as public mutable fields with defaults. Only BasePath is
 * set by the constructor; everything else is either assigned afterwards or keeps its default. The
 * settings cover local paths, cache sizing, timings for the cloud blob read cache LRU,
 * per-operation blob throttles, and credentials and buckets for S3, Azure, Google and Tencent
 * storage. They also cover backups and organization moving.
 */
using System;

using Codice.Utils;

namespace DatalayerFs
{
    public class FsConf
    {
        public string BasePath;
        public string ShareBasePath;
        public string BlobsPath;
        public string Prefix = string.Empty;
        public string Suffix = string.Empty;
        /// <summary>
        /// Evaluated each time an instance is created, not once for the class.
        /// </summary>
        public string CleaningTempPath = TempPath.GetTempPath();
        public bool IsHighPerfomanceModeEnabled = true;
        /// <summary>
        /// Defaults to 50.
        /// </summary>
        public int MaxCachedTrees = DEFAULT_MAX_CACHED_TREES;
        /// <summary>
        /// Both MaxCachesSizeInGb and CloudBlobReadCacheMaxSizeInGb default to 0, since no
        /// initializer is given.
        /// </summary>
        public int MaxCachesSizeInGb;
        /// <summary>
        /// Defaults to 25; the read cache's minimum free disk and free-if-too-big percentages
        /// default to 10 and 25.
        /// </summary>
        public int MaxCachesSizePercentToFree = DEFAULT_MAX_CACHES_SIZE_PERCENT_TO_FREE;
        public string CloudBlobWriteCachePath = string.Empty;
        public string CloudBlobReadCachePath = string.Empty;
        public string CloudBlobDeleteRequestsStoragePath = string.Empty;
        public int CloudBlobReadCacheMaxSizeInGb;
        public int CloudBlobReadCacheMinFreeDiskPercentage = DEFAULT_CLOUD_BLOB_READ_CACHE_MIN_FREE_DISK_PERCENTAGE;
        public int CloudBlobReadCacheFreePercentageIfTooBig = DEFAULT_CLOUD_BLOB_READ_CACHE_FREE_PERCENTAGE_IF_TOO_BIG;
        public TimeSpan CloudBlobReadCacheLruOutOfDiskCleanPeriod =
            DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_OUT_OF_DISK_CLEAN_PERIOD;
        public TimeSpan CloudBlobReadCacheLruSizeLimitCleanPeriod =
            DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_SIZE_LIMIT_CLEAN_PERIOD;
        public TimeSpan CloudBlobReadCacheLruTmpFilesCleanPeriod =
            DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_TMP_FILES_CLEAN_PERIOD;
        public TimeSpan CloudBlobReadCacheLruTmpFilesGracePeriod =
            DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_TMP_FILES_GRACE_PERIOD;
        public TimeSpan CloudBlobReadCacheLruAutoSavePeriod =
            DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_AUTO_SAVE_PERIOD;
        public TimeSpan CloudBlobReadCacheLruRebuildFromDiskPeriod =
            DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_REBUILD_FROM_DISK_PERIOD;
        /// <summary>
        /// Each of the five blob throttles defaults to 100 and is set on its own.
        /// </summary>
        public int CloudGlobalBlobThrottle = DEFAULT_BLOBS_THROTTLE;
        public int CloudUploadBlobThrottle = DEFAULT_BLOBS_THROTTLE;
        public int CloudDeleteBlobThrottle = DEFAULT_BLOBS_THROTTLE;
        public int CloudExistBlobThrottle = DEFAULT_BLOBS_THROTTLE;
        public int CloudDownloadBlobThrottle = DEFAULT_BLOBS_THROTTLE;
        public bool EnableCaches = true;
        public bool UseOrganizations;
        public string ServerId;
        public string CloudAccessKeyId_S3;
        public string CloudSecretAccessKey_S3;
        public string CloudRegion_S3;
        /// <summary>
        /// Defaults to 4 GiB, which is 4,294,967,296 bytes.
        /// </summary>
        public long BlobDataFileMaxSize = DEFAULT_BLOB_DATA_FILE_MAX_SIZE;
        public string CloudBucket_S3;
        public bool DeleteReposOnSchedule;
        internal const int DEFAULT_REPO_SCHEDULE_GRACE_PERIOD_DAYS_14 = 14;
        /// <summary>
        /// Defaults to 14 days.
        /// </summary>
        public int DeleteReposOnSchedule_GracePeriodDays = DEFAULT_REPO_SCHEDULE_GRACE_PERIOD_DAYS_14;
        public string CloudConnectionString_Azure;
        public string CloudPrivateKeyFile_Google;
        public string CloudBucket_Google;
        public string CloudBucketForArchivingOrgs_Google;
        /// <summary>
        /// Google buckets that hold the blobs of repositories migrated from Collaborate, searched in
        /// this order. Read from a comma-separated jet.conf value.
        /// </summary>
        public string[] CloudCollabBuckets_Google = new string[0];
        public bool CloudUseHttpApi_Google;
        public string CloudSecretId_Tencent;
        public string CloudSecretKey_Tencent;
        public string CloudBucket_Tencent;
        public string CloudRegion_Tencent;
        /// <summary>
        /// The root of the configured Google or Tencent API, such as "http://127.0.0.1:9000/", in
        /// place of the provider's own host. Empty means the provider's host.
        /// </summary>
        public string CloudBaseUri;

        public bool EnableDailyBackups;
        /// <summary>
        /// Defaults to 3.
        /// </summary>
        public int MaxBackupsToKeep = 3;
        public bool Is50KusersTest;

        /// <summary>
        /// Defaults to 25, with a 60-second delay before failed hydrations are retried.
        /// </summary>
        public int WorkspaceGitLfsHydrationThrottle = 25;
        public int WorkspaceGitLfsFailedHydrationRetryDelaySeconds = 60;

        /// <summary>
        /// Defaults to 25, and pausing starts below 33 percent of write cache free space.
        /// </summary>
        public int OrganizationMovingCloudDownloadBlobThrottle = 25;
        public int OrganizationMovingMinWriteCacheFreePercentageBeforePausing = 33;

        /// <summary>
        /// 100 MiB is 104,857,600 bytes, which fits in an int.
        /// </summary>
        public int OrganizationMovingMaxChunkSizeInBytes = 100 * 1024 * 1024;

        public FsConf(string basePath)
        {
            BasePath = basePath;
        }

        const int DEFAULT_BLOBS_THROTTLE = 100;
        const int DEFAULT_MAX_CACHED_TREES = 50;
        /// <summary>
        /// The L suffixes keep this multiplication in long, because the result exceeds
        /// int.MaxValue.
        /// </summary>
        const long DEFAULT_BLOB_DATA_FILE_MAX_SIZE = 4L * 1024L * 1024L * 1024L;
        const int DEFAULT_MAX_CACHES_SIZE_PERCENT_TO_FREE = 25;
        const int DEFAULT_CLOUD_BLOB_READ_CACHE_MIN_FREE_DISK_PERCENTAGE = 10;
        const int DEFAULT_CLOUD_BLOB_READ_CACHE_FREE_PERCENTAGE_IF_TOO_BIG = 25;

        /// <summary>
        /// TimeSpan values can't be const, so these defaults are static readonly. Both clean checks
        /// use 10 minutes, temp-file cleaning uses 10 hours with an 8-hour grace period, auto-save
        /// uses 3 minutes and rebuilding from disk uses 8 hours.
        /// </summary>
        static readonly TimeSpan DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_OUT_OF_DISK_CLEAN_PERIOD =
            TimeSpan.FromMinutes(10);
        static readonly TimeSpan DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_SIZE_LIMIT_CLEAN_PERIOD =
            TimeSpan.FromMinutes(10);
        static readonly TimeSpan DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_TMP_FILES_CLEAN_PERIOD =
            TimeSpan.FromHours(10);
        static readonly TimeSpan DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_TMP_FILES_GRACE_PERIOD =
            TimeSpan.FromHours(8);
        static readonly TimeSpan DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_AUTO_SAVE_PERIOD =
            TimeSpan.FromMinutes(3);
        static readonly TimeSpan DEFAULT_CLOUD_BLOB_READ_CACHE_LRU_REBUILD_FROM_DISK_PERIOD =
            TimeSpan.FromHours(8);
    }
}
