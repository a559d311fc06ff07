/*
 * Converts the service's key=value configuration file to and from an FsConf, and logs the values
 * it holds. WriteFile turns an FsConf into lines of the form key=value. It leaves out many
 * optional keys when they are empty, zero or at the value it skips, so those keys are absent from
 * the file. ParseFile reverses this: GetIndexedParams builds a dictionary of trimmed keys and
 * values, and each known key then overwrites one FsConf property. Any failure while reading or
 * converting a value discards the whole file and returns a fresh FsConf built from the default
 * base path. LogConfiguration writes the same keys to the log and masks credential values before
 * printing them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.Utils;
using Codice.LogWrapper;

namespace DatalayerFs
{
    /// <summary>
    /// Stateless helper: every member is static, and mLog is the only shared object. WriteFile and
    /// ParseFile agree on the format only because both use the same key constants declared at the
    /// bottom and the same '=' separator. A key must be renamed in exactly one place to stay
    /// readable on both sides.
    /// </summary>
    public static class FsConfParser
    {
        /// <summary>
        /// Replaces the whole file at confFilePath, with one key=value line per emitted setting.
        /// Nothing is merged with existing content, so keys that this method never writes are lost
        /// when an existing file is rewritten.
        /// </summary>
        public static void WriteFile(string confFilePath, FsConf fsConf)
        {
            // Hard-codes the '=' separator, which must stay equal to KEY_VALUE_SEPARATOR or
            // GetIndexedParams will skip every line.
            string template = "{0}={1}";

            List<string> linesToWrite = new List<string>(3);
            // The base path is written even when it is empty. ParseFile treats an empty basepath
            // as missing and falls back to its defaultBasePath argument.
            linesToWrite.Add(string.Format(template, BASE_PATH, fsConf.BasePath));

            // Optional string settings are written only when they are non-empty. An absent key
            // leaves the FsConf property as the constructor set it when the file is read back.
            if (!string.IsNullOrEmpty(fsConf.ShareBasePath))
            {
                linesToWrite.Add(string.Format(template, SHARE_BASE_PATH, fsConf.ShareBasePath));
            }

            linesToWrite.Add(string.Format(template, BLOBS_PATH, fsConf.BlobsPath));
            linesToWrite.Add(string.Format(template, PREFIX, fsConf.Prefix));
            linesToWrite.Add(string.Format(template, SUFFIX, fsConf.Suffix));
            linesToWrite.Add(string.Format(template, MAX_CACHED_TREES, fsConf.MaxCachedTrees));
            linesToWrite.Add(string.Format(template, MAX_CACHES_SIZE_IN_GB, fsConf.MaxCachesSizeInGb));
            linesToWrite.Add(string.Format(template, MAX_CACHES_SIZE_PERCENT_TO_FREE, fsConf.MaxCachesSizePercentToFree));
            // The size is stored in whole gigabytes, not bytes. For example, 2147483648 bytes is
            // written as 2, and GetBlobDataSize reads it back as 2147483648. A size of 1610612736
            // is written as 1 and returns as 1073741824, so any remainder below a gigabyte is
            // lost.
            linesToWrite.Add(string.Format(template, BLOB_DATA_FILE_SIZE, BytesToGigabytes(fsConf.BlobDataFileMaxSize)));

            // Written only when false, and it comes out as the text False, which bool.Parse
            // accepts on read. When the value is true the key is left out, and the reader keeps
            // whatever FsConf starts with.
            if (!fsConf.IsHighPerfomanceModeEnabled)
            {
                linesToWrite.Add(string.Format(template, HIGH_PERFORMANCE_MODE_ENABLED, fsConf.IsHighPerfomanceModeEnabled));
            }

            // Same pattern as the high-performance flag: only a false value produces a line.
            if (!fsConf.EnableCaches)
            {
                linesToWrite.Add(string.Format(template, ENABLE_CACHES, fsConf.EnableCaches));
            }

            // The cleaning path is skipped when it equals the value that TempPath.GetTempPath()
            // returns at write time. A file written on one machine therefore does not pin that
            // machine's temp directory.
            if (!string.IsNullOrEmpty(fsConf.CleaningTempPath) && fsConf.CleaningTempPath != TempPath.GetTempPath())
            {
                linesToWrite.Add(string.Format(template, CLEANING_TEMP_PATH, fsConf.CleaningTempPath));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBlobWriteCachePath))
            {
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_WRITE_CACHE_PATH, fsConf.CloudBlobWriteCachePath));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBlobDeleteRequestsStoragePath))
            {
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_DELETE_REQUESTS_STORAGE_PATH, fsConf.CloudBlobDeleteRequestsStoragePath));
            }

            // The timing and percentage settings of the read cache are written only together with
            // its path. With no read-cache path, none of the seven related keys appear, even when
            // they hold values.
            if (!string.IsNullOrEmpty(fsConf.CloudBlobReadCachePath))
            {
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_PATH, fsConf.CloudBlobReadCachePath));
                // TimeSpan values are formatted with their default ToString, for example 01:30:00,
                // and TimeSpan.Parse in ParseFile accepts that form.
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruRebuildFromDiskPeriod));
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruAutoSavePeriod));
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruSizeLimitCleanPeriod));
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruOutOfDiskCleanPeriod));
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_TMP_FILES_CLEAN_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruTmpFilesCleanPeriod));
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_TMP_FILES_GRACE_PERIOD_IN_TIMESPAN, fsConf.CloudBlobReadCacheLruTmpFilesGracePeriod));
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_FREE_PERCENTAGE_IF_TOO_BIG, fsConf.CloudBlobReadCacheFreePercentageIfTooBig));
            }

            // Numeric settings use 0 as the marker for "not set" and are written only when
            // non-zero. An explicit 0 therefore cannot be stored in the file.
            if (fsConf.CloudBlobReadCacheMaxSizeInGb != 0)
            {
                linesToWrite.Add(string.Format(template, CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB, fsConf.CloudBlobReadCacheMaxSizeInGb));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudAccessKeyId_S3))
            {
                linesToWrite.Add(string.Format(template, CLOUD_ACCESS_KEY_ID_S3, fsConf.CloudAccessKeyId_S3));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudSecretAccessKey_S3))
            {
                linesToWrite.Add(string.Format(template, CLOUD_SECRET_ACCESS_KEY_S3, fsConf.CloudSecretAccessKey_S3));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudRegion_S3))
            {
                linesToWrite.Add(string.Format(template, CLOUD_REGION_KEY_S3, fsConf.CloudRegion_S3));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBucket_S3))
            {
                linesToWrite.Add(string.Format(template, CLOUD_BUCKET_S3, fsConf.CloudBucket_S3));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudSecretId_Tencent))
            {
                linesToWrite.Add(string.Format(template, CLOUD_SECRET_ID_TENCENT, fsConf.CloudSecretId_Tencent));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudSecretKey_Tencent))
            {
                linesToWrite.Add(string.Format(template, CLOUD_SECRET_KEY_TENCENT, fsConf.CloudSecretKey_Tencent));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudRegion_Tencent))
            {
                linesToWrite.Add(string.Format(template, CLOUD_REGION_TENCENT, fsConf.CloudRegion_Tencent));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBucket_Tencent))
            {
                linesToWrite.Add(string.Format(template, CLOUD_BUCKET_TENCENT, fsConf.CloudBucket_Tencent));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBaseUri))
            {
                linesToWrite.Add(string.Format(template, CLOUD_BASE_URI, fsConf.CloudBaseUri));
            }

            if (fsConf.CloudGlobalBlobThrottle != 0)
            {
                linesToWrite.Add(string.Format(template, CLOUD_GLOBAL_BLOB_THROTTLE_KEY, fsConf.CloudGlobalBlobThrottle));
            }

            if (fsConf.CloudUploadBlobThrottle != 0)
            {
                linesToWrite.Add(string.Format(template, CLOUD_UPLOAD_BLOB_THROTTLE_KEY, fsConf.CloudUploadBlobThrottle));
            }

            if (fsConf.CloudDownloadBlobThrottle != 0)
            {
                linesToWrite.Add(string.Format(template, CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY, fsConf.CloudDownloadBlobThrottle));
            }

            if (fsConf.CloudDeleteBlobThrottle != 0)
            {
                linesToWrite.Add(string.Format(template, CLOUD_DELETE_BLOB_THROTTLE_KEY, fsConf.CloudDeleteBlobThrottle));
            }

            if (fsConf.CloudExistBlobThrottle != 0)
            {
                linesToWrite.Add(string.Format(template, CLOUD_EXIST_BLOB_THROTTLE_KEY, fsConf.CloudExistBlobThrottle));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure))
            {
                linesToWrite.Add(string.Format(template, CLOUD_CONNECTION_STRING_AZURE, fsConf.CloudConnectionString_Azure));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBucket_Google))
            {
                linesToWrite.Add(string.Format(template, GOOGLE_CLOUD_BUCKET_KEY, fsConf.CloudBucket_Google));
            }

            if (!string.IsNullOrEmpty(fsConf.CloudBucketForArchivingOrgs_Google))
            {
                linesToWrite.Add(string.Format(template, GOOGLE_CLOUD_ARCHIVING_ORGS_BUCKET_KEY, fsConf.CloudBucketForArchivingOrgs_Google));
            }

            if (fsConf.WorkspaceGitLfsHydrationThrottle != 0)
            {
                linesToWrite.Add(string.Format(template, WORKSPACE_GIT_LFS_HYDRATION_THROTTLE_KEY, fsConf.WorkspaceGitLfsHydrationThrottle));
            }

            // Unlike the hydration throttle above it, the retry delay is always written, even when
            // it is 0.
            linesToWrite.Add(string.Format(template, WORKSPACE_GIT_LFS_FAILED_HYDRATION_RETRY_DELAY_SECONDS_KEY, fsConf.WorkspaceGitLfsFailedHydrationRetryDelaySeconds));

            if (!string.IsNullOrEmpty(fsConf.CloudPrivateKeyFile_Google))
            {
                linesToWrite.Add(string.Format(template, GOOGLE_CLOUD_PRIVATE_KEY_FILE, fsConf.CloudPrivateKeyFile_Google));
            }

            // Written only when true, the opposite of the high-performance and cache flags.
            if (fsConf.UseOrganizations)
            {
                linesToWrite.Add(string.Format(template, USE_ORGANIZATIONS, fsConf.UseOrganizations));
            }

            if (!string.IsNullOrEmpty(fsConf.ServerId))
            {
                linesToWrite.Add(string.Format(template, SERVER_ID_KEY, fsConf.ServerId));
            }

            if (fsConf.Is50KusersTest)
            {
                linesToWrite.Add(string.Format(template, IS_50K_USERS_TEST, fsConf.Is50KusersTest));
            }

            // File.WriteAllLines creates the file, or overwrites it if it exists. IO errors such
            // as a missing directory or denied access are not caught here and reach the caller.
            File.WriteAllLines(confFilePath, linesToWrite);
        }

        /// <summary>
        /// Reads the file as the two-argument overload does, then applies non-null prefix and
        /// suffix arguments over whatever the file held. An empty string still overrides; only null
        /// keeps the file's value. On a parse failure the overrides still apply to the default
        /// FsConf that comes back.
        /// </summary>
        public static FsConf ParseFile(string file, string basePath, string prefix, string suffix)
        {
            FsConf config = ParseFile(file, basePath);

            if (prefix != null)
                config.Prefix = prefix;

            if (suffix != null)
                config.Suffix = suffix;

            return config;
        }

        /// <summary>
        /// Never throws for bad content. A missing file, unreadable lines, a duplicate key or any
        /// value that fails to parse all produce new FsConf(defaultBasePath), and no value from the
        /// file is kept.
        /// </summary>
        public static FsConf ParseFile(string file, string defaultBasePath)
        {
            // A missing file is the normal first-run case and returns defaults without logging
            // anything.
            if (!File.Exists(file))
                return new FsConf(defaultBasePath);

            try
            {
                string[] lines = File.ReadAllLines(file);

                // A key that appears twice makes Dictionary.Add throw inside GetIndexedParams. The
                // catch below then rejects the whole file.
                var params_ = GetIndexedParams(lines);

                // Both "basepath=" and a missing basepath line give defaultBasePath. The base path
                // is the only setting that goes through FsConf's constructor; every other setting
                // is assigned afterwards.
                string basePath = GetValueUsingDefault(BASE_PATH, defaultBasePath, params_);
                FsConf config = new FsConf(basePath);

                string value;
                // Keys are looked up with the dictionary's default ordinal comparer, so they are
                // case-sensitive: "BasePath=x" does not match "basepath" and is ignored.
                if (params_.TryGetValue(SHARE_BASE_PATH, out value))
                {
                    config.ShareBasePath = value ?? string.Empty;
                }
                if (params_.TryGetValue(BLOBS_PATH, out value))
                {
                    config.BlobsPath = value ?? string.Empty;
                }
                if (params_.TryGetValue(PREFIX, out value))
                {
                    config.Prefix = value ?? string.Empty;
                }
                if (params_.TryGetValue(SUFFIX, out value))
                {
                    config.Suffix = value ?? string.Empty;
                }
                // int.Parse throws on an empty or non-numeric value, for example "maxcachedtrees="
                // or "maxcachedtrees=ten". That sends the whole parse to the catch block.
                if (params_.TryGetValue(MAX_CACHED_TREES, out value))
                {
                    config.MaxCachedTrees = int.Parse(value);
                }
                if (params_.TryGetValue(MAX_CACHES_SIZE_IN_GB, out value))
                {
                    config.MaxCachesSizeInGb = int.Parse(value);
                }
                if (params_.TryGetValue(MAX_CACHES_SIZE_PERCENT_TO_FREE, out value))
                {
                    config.MaxCachesSizePercentToFree = int.Parse(value);
                }
                // An empty value is skipped here, unlike the int.Parse keys, so "datafilesize="
                // leaves the FsConf default in place instead of failing.
                if (params_.TryGetValue(BLOB_DATA_FILE_SIZE, out value))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.BlobDataFileMaxSize = GetBlobDataSize(value);
                    }
                }
                // Accepts yes/no in any case as well as true/false; see GetBoolValueFromString.
                if (params_.TryGetValue(HIGH_PERFORMANCE_MODE_ENABLED, out value))
                {
                    config.IsHighPerfomanceModeEnabled = GetBoolValueFromString(value);
                }
                if (params_.TryGetValue(ENABLE_CACHES, out value))
                {
                    config.EnableCaches = GetBoolValueFromString(value);
                }
                // An empty cleaning path is ignored, so the constructor's value survives.
                if (params_.TryGetValue(CLEANING_TEMP_PATH, out value))
                {
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.CleaningTempPath = value;
                    }
                }
                // Plain string settings are copied as written, including an empty string. For
                // example, "cloudblobwritecache=" stores "" rather than leaving the property
                // untouched.
                if (params_.TryGetValue(CLOUD_BLOB_WRITE_CACHE_PATH, out value))
                {
                    config.CloudBlobWriteCachePath = value;
                }
                if (params_.TryGetValue(
                    CLOUD_BLOB_DELETE_REQUESTS_STORAGE_PATH, out value))
                {
                    config.CloudBlobDeleteRequestsStoragePath = value;
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_PATH, out value))
                {
                    config.CloudBlobReadCachePath = value;
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB, out value))
                {
                    config.CloudBlobReadCacheMaxSizeInGb = int.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_MIN_FREE_DISK_PERCENTAGE, out value))
                {
                    config.CloudBlobReadCacheMinFreeDiskPercentage = int.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_FREE_PERCENTAGE_IF_TOO_BIG, out value))
                {
                    config.CloudBlobReadCacheFreePercentageIfTooBig = int.Parse(value);
                }
                // TimeSpan.Parse expects forms such as 00:10:00 or 1.00:00:00 (one day). A bare
                // number such as 10 is read as 10 days, and malformed text throws and rejects the
                // file.
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN, out value))
                {
                    config.CloudBlobReadCacheLruRebuildFromDiskPeriod = TimeSpan.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN, out value))
                {
                    config.CloudBlobReadCacheLruAutoSavePeriod = TimeSpan.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN, out value))
                {
                    config.CloudBlobReadCacheLruSizeLimitCleanPeriod = TimeSpan.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN, out value))
                {
                    config.CloudBlobReadCacheLruOutOfDiskCleanPeriod = TimeSpan.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_TMP_FILES_CLEAN_PERIOD_IN_TIMESPAN, out value))
                {
                    config.CloudBlobReadCacheLruTmpFilesCleanPeriod = TimeSpan.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_BLOB_READ_CACHE_TMP_FILES_GRACE_PERIOD_IN_TIMESPAN, out value))
                {
                    config.CloudBlobReadCacheLruTmpFilesGracePeriod = TimeSpan.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_ACCESS_KEY_ID_S3, out value))
                {
                    config.CloudAccessKeyId_S3 = value;
                }
                if (params_.TryGetValue(CLOUD_SECRET_ACCESS_KEY_S3, out value))
                {
                    config.CloudSecretAccessKey_S3 = value;
                }
                if (params_.TryGetValue(CLOUD_REGION_KEY_S3, out value))
                {
                    config.CloudRegion_S3 = value;
                }
                if (params_.TryGetValue(CLOUD_BUCKET_S3, out value))
                {
                    config.CloudBucket_S3 = value;
                }
                if (params_.TryGetValue(CLOUD_SECRET_ID_TENCENT, out value))
                {
                    config.CloudSecretId_Tencent = value;
                }
                if (params_.TryGetValue(CLOUD_SECRET_KEY_TENCENT, out value))
                {
                    config.CloudSecretKey_Tencent = value;
                }
                if (params_.TryGetValue(CLOUD_REGION_TENCENT, out value))
                {
                    config.CloudRegion_Tencent = value;
                }
                if (params_.TryGetValue(CLOUD_BUCKET_TENCENT, out value))
                {
                    config.CloudBucket_Tencent = value;
                }
                if (params_.TryGetValue(CLOUD_BASE_URI, out value))
                {
                    config.CloudBaseUri = value;
                }
                if (params_.TryGetValue(CLOUD_GLOBAL_BLOB_THROTTLE_KEY, out value))
                {
                    config.CloudGlobalBlobThrottle = int.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_UPLOAD_BLOB_THROTTLE_KEY, out value))
                {
                    config.CloudUploadBlobThrottle = int.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY, out value))
                {
                    config.CloudDownloadBlobThrottle = int.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_DELETE_BLOB_THROTTLE_KEY, out value))
                {
                    config.CloudDeleteBlobThrottle = int.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_EXIST_BLOB_THROTTLE_KEY, out value))
                {
                    config.CloudExistBlobThrottle = int.Parse(value);
                }
                if (params_.TryGetValue(CLOUD_CONNECTION_STRING_AZURE, out value))
                {
                    config.CloudConnectionString_Azure = value;
                }
                if (params_.TryGetValue(GOOGLE_CLOUD_BUCKET_KEY, out value))
                {
                    config.CloudBucket_Google = value;
                }
                if (params_.TryGetValue(GOOGLE_CLOUD_ARCHIVING_ORGS_BUCKET_KEY, out value))
                {
                    config.CloudBucketForArchivingOrgs_Google = value;
                }
                if (params_.TryGetValue(GOOGLE_CLOUD_COLLAB_BUCKETS_KEY, out value))
                {
                    // Splits a comma list, drops blank entries and trims each name. For example,
                    // "a, ,b " becomes ["a", "b"], and an empty value gives an empty array. This
                    // is the only key stored as an array.
                    config.CloudCollabBuckets_Google = value.Split(
                        ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                }
                if (params_.TryGetValue(GOOGLE_CLOUD_PRIVATE_KEY_FILE, out value))
                {
                    config.CloudPrivateKeyFile_Google = value;
                }
                // Uses bool.Parse directly, not GetBoolValueFromString. Only true or false (in any
                // case) is accepted here, and "yes" throws and falls back to defaults.
                if (params_.TryGetValue(GOOGLE_CLOUD_USE_HTTP_API, out value))
                {
                    config.CloudUseHttpApi_Google = bool.Parse(value);
                }
                if (params_.TryGetValue(USE_ORGANIZATIONS, out value))
                {
                    config.UseOrganizations = GetBoolValueFromString(value);
                }
                if (params_.TryGetValue(SERVER_ID_KEY, out value))
                {
                    config.ServerId = value;
                }
                if (params_.TryGetValue(IS_50K_USERS_TEST, out value))
                {
                    config.Is50KusersTest = GetBoolValueFromString(value);
                }
                if (params_.TryGetValue(DELETE_REPOS_ON_SCHEDULE, out value))
                {
                    config.DeleteReposOnSchedule = GetBoolValueFromString(value);
                }
                if (params_.TryGetValue(DELETE_REPOS_ON_SCHEDULE_GRACE_PERIOD_DAYS, out value))
                {
                    config.DeleteReposOnSchedule_GracePeriodDays = int.Parse(value);
                }
                if (params_.TryGetValue(ORG_MOVING_CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY, out value))
                {
                    config.OrganizationMovingCloudDownloadBlobThrottle = int.Parse(value);
                }
                if (params_.TryGetValue(ORG_MOVING_MIN_WRITE_CACHE_FREE_PERCENTAGE_BEFORE_PAUSING_KEY, out value))
                {
                    config.OrganizationMovingMinWriteCacheFreePercentageBeforePausing = int.Parse(value);
                }
                if (params_.TryGetValue(ORG_MOVING_MAX_CHUNK_SIZE_IN_BYTES_KEY, out value))
                {
                    config.OrganizationMovingMaxChunkSizeInBytes = int.Parse(value);
                }
                if (params_.TryGetValue(ENABLE_DAILY_BACKUPS, out value))
                {
                    config.EnableDailyBackups = GetBoolValueFromString(value);
                }
                if (params_.TryGetValue(MAX_BACKUPS_TO_KEEP, out value))
                {
                    config.MaxBackupsToKeep = int.Parse(value);
                }
                if (params_.TryGetValue(WORKSPACE_GIT_LFS_HYDRATION_THROTTLE_KEY, out value))
                {
                    config.WorkspaceGitLfsHydrationThrottle = int.Parse(value);
                }
                if (params_.TryGetValue(WORKSPACE_GIT_LFS_FAILED_HYDRATION_RETRY_DELAY_SECONDS_KEY, out value))
                {
                    config.WorkspaceGitLfsFailedHydrationRetryDelaySeconds = int.Parse(value);
                }
                // Reached only when every present key parsed. Keys that the file holds but this
                // method does not recognise are silently ignored.
                return config;
            }
            catch (Exception ex)
            {
                // Only the message is logged at error level; the stack trace goes to debug level
                // so it stays out of normal logs.
                mLog.ErrorFormat("Unable to load datalayerfs configuration from '{0}': {1}",
                    file, ex.Message);

                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                // Returns a fresh default config. Values parsed before the failing key are
                // discarded rather than partly applied.
                return new FsConf(defaultBasePath);
            }
        }

        /// <summary>
        /// The int constant is widened to long before multiplying, so no 32-bit overflow occurs: 4
        /// gives 4294967296. Convert.ToInt64 on a long returns the same value.
        /// </summary>
        public static long GigabytesToBytes(long gigabyteSize)
        {
            return Convert.ToInt64(gigabyteSize * BYTES_PER_GIGABYTE);
        }

        /// <summary>
        /// Integer division truncates: 3221225472 bytes gives 3, and anything under 1073741824
        /// gives 0. GetBlobDataSize reads 0 back as long.MaxValue, so long.MaxValue gives 0.
        /// Convert.ToInt32 throws OverflowException when the quotient exceeds int.MaxValue.
        /// </summary>
        public static int BytesToGigabytes(long byteSize)
        {
            if (byteSize == long.MaxValue)
                return 0;

            return Convert.ToInt32(byteSize / BYTES_PER_GIGABYTE);
        }

        /// <summary>
        /// Prints one key=value line per setting in the same key vocabulary as the file. Core paths
        /// and sizes are always printed. Optional settings appear only under the same non-empty or
        /// non-zero conditions that WriteFile uses.
        /// </summary>
        internal static void LogConfiguration(FsConf config)
        {
            mLog.InfoFormat("JET SETTINGS:");
            mLog.InfoFormat("{0}{1}{2}", BASE_PATH, KEY_VALUE_SEPARATOR, config.BasePath);
            mLog.InfoFormat("{0}{1}{2}", SHARE_BASE_PATH, KEY_VALUE_SEPARATOR, config.ShareBasePath);
            mLog.InfoFormat("{0}{1}{2}", BLOBS_PATH, KEY_VALUE_SEPARATOR, config.BlobsPath);
            mLog.InfoFormat("{0}{1}{2}", PREFIX, KEY_VALUE_SEPARATOR, config.Prefix);
            mLog.InfoFormat("{0}{1}{2}", SUFFIX, KEY_VALUE_SEPARATOR, config.Suffix);
            mLog.InfoFormat("{0}{1}{2}", MAX_CACHED_TREES, KEY_VALUE_SEPARATOR, config.MaxCachedTrees);
            mLog.InfoFormat("{0}{1}{2}", MAX_CACHES_SIZE_IN_GB, KEY_VALUE_SEPARATOR, config.MaxCachesSizeInGb);
            mLog.InfoFormat("{0}{1}{2}", MAX_CACHES_SIZE_PERCENT_TO_FREE, KEY_VALUE_SEPARATOR, config.MaxCachesSizePercentToFree);
            // Logged in bytes, not the gigabytes that WriteFile stores. A "datafilesize=0" file
            // therefore shows long.MaxValue here.
            mLog.InfoFormat("{0}{1}{2}", BLOB_DATA_FILE_SIZE, KEY_VALUE_SEPARATOR, config.BlobDataFileMaxSize);
            mLog.InfoFormat("{0}{1}{2}", HIGH_PERFORMANCE_MODE_ENABLED, KEY_VALUE_SEPARATOR, config.IsHighPerfomanceModeEnabled);
            mLog.InfoFormat("{0}{1}{2}", ENABLE_CACHES, KEY_VALUE_SEPARATOR, config.EnableCaches);
            mLog.InfoFormat("{0}{1}{2}", CLEANING_TEMP_PATH, KEY_VALUE_SEPARATOR, config.CleaningTempPath);

            if (!string.IsNullOrEmpty(config.CloudBlobWriteCachePath))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_WRITE_CACHE_PATH, KEY_VALUE_SEPARATOR, config.CloudBlobWriteCachePath);
            }

            if (!string.IsNullOrEmpty(config.CloudBlobDeleteRequestsStoragePath))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_DELETE_REQUESTS_STORAGE_PATH, KEY_VALUE_SEPARATOR, config.CloudBlobDeleteRequestsStoragePath);
            }

            if (!string.IsNullOrEmpty(config.CloudBlobReadCachePath))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_PATH, KEY_VALUE_SEPARATOR, config.CloudBlobReadCachePath);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruRebuildFromDiskPeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruAutoSavePeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruSizeLimitCleanPeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruOutOfDiskCleanPeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_TMP_FILES_CLEAN_PERIOD_IN_TIMESPAN, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruTmpFilesCleanPeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_TMP_FILES_GRACE_PERIOD_IN_TIMESPAN, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheLruTmpFilesGracePeriod);
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_FREE_PERCENTAGE_IF_TOO_BIG, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheFreePercentageIfTooBig);
            }

            if (config.CloudBlobReadCacheMaxSizeInGb != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB, KEY_VALUE_SEPARATOR, config.CloudBlobReadCacheMaxSizeInGb);
            }

            // Credential values are passed through the masking helper before logging. Region,
            // bucket and path values are printed unmasked.
            if (!string.IsNullOrEmpty(config.CloudAccessKeyId_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_ACCESS_KEY_ID_S3, KEY_VALUE_SEPARATOR, ObfuscateKey(config.CloudAccessKeyId_S3));
            }

            if (!string.IsNullOrEmpty(config.CloudSecretAccessKey_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_SECRET_ACCESS_KEY_S3, KEY_VALUE_SEPARATOR, ObfuscateKey(config.CloudSecretAccessKey_S3));
            }

            if (!string.IsNullOrEmpty(config.CloudRegion_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_REGION_KEY_S3, KEY_VALUE_SEPARATOR, config.CloudRegion_S3);
            }

            if (!string.IsNullOrEmpty(config.CloudBucket_S3))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BUCKET_S3, KEY_VALUE_SEPARATOR, config.CloudBucket_S3);
            }

            if (!string.IsNullOrEmpty(config.CloudSecretId_Tencent))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_SECRET_ID_TENCENT, KEY_VALUE_SEPARATOR, ObfuscateKey(config.CloudSecretId_Tencent));
            }

            if (!string.IsNullOrEmpty(config.CloudSecretKey_Tencent))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_SECRET_KEY_TENCENT, KEY_VALUE_SEPARATOR, ObfuscateKey(config.CloudSecretKey_Tencent));
            }

            if (!string.IsNullOrEmpty(config.CloudRegion_Tencent))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_REGION_TENCENT, KEY_VALUE_SEPARATOR, config.CloudRegion_Tencent);
            }

            if (!string.IsNullOrEmpty(config.CloudBucket_Tencent))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BUCKET_TENCENT, KEY_VALUE_SEPARATOR, config.CloudBucket_Tencent);
            }

            if (!string.IsNullOrEmpty(config.CloudBaseUri))
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_BASE_URI, KEY_VALUE_SEPARATOR, config.CloudBaseUri);
            }

            if (config.CloudGlobalBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_GLOBAL_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudGlobalBlobThrottle);
            }

            if (config.CloudUploadBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_UPLOAD_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudUploadBlobThrottle);
            }

            if (config.CloudDownloadBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudDownloadBlobThrottle);
            }

            if (config.CloudDeleteBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_DELETE_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudDeleteBlobThrottle);
            }

            if (config.CloudExistBlobThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", CLOUD_EXIST_BLOB_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.CloudExistBlobThrottle);
            }

            if (!string.IsNullOrEmpty(config.CloudConnectionString_Azure))
            {
                // Only the AccountKey= segment of the connection string is masked when it can be
                // found. Other segments are printed as they are; see the method below.
                mLog.InfoFormat("{0}{1}{2}", CLOUD_CONNECTION_STRING_AZURE, KEY_VALUE_SEPARATOR, ObfuscateAzureConnectionString(config.CloudConnectionString_Azure));
            }

            if (!string.IsNullOrEmpty(config.CloudBucket_Google))
            {
                mLog.InfoFormat("{0}{1}{2}", GOOGLE_CLOUD_BUCKET_KEY, KEY_VALUE_SEPARATOR, config.CloudBucket_Google);
            }

            if (!string.IsNullOrEmpty(config.CloudBucketForArchivingOrgs_Google))
            {
                mLog.InfoFormat("{0}{1}{2}", GOOGLE_CLOUD_ARCHIVING_ORGS_BUCKET_KEY, KEY_VALUE_SEPARATOR, config.CloudBucketForArchivingOrgs_Google);
            }

            if (!string.IsNullOrEmpty(config.CloudPrivateKeyFile_Google))
            {
                mLog.InfoFormat("{0}{1}{2}", GOOGLE_CLOUD_PRIVATE_KEY_FILE, KEY_VALUE_SEPARATOR, config.CloudPrivateKeyFile_Google);
            }

            // The maximum backup count is logged only when daily backups are enabled, even if the
            // file set it.
            if (config.EnableDailyBackups)
            {
                mLog.InfoFormat("{0}{1}{2}", ENABLE_DAILY_BACKUPS, KEY_VALUE_SEPARATOR, config.EnableDailyBackups);

                mLog.InfoFormat("{0}{1}{2}", MAX_BACKUPS_TO_KEEP, KEY_VALUE_SEPARATOR, config.MaxBackupsToKeep);
            }

            if (config.WorkspaceGitLfsHydrationThrottle != 0)
            {
                mLog.InfoFormat("{0}{1}{2}", WORKSPACE_GIT_LFS_HYDRATION_THROTTLE_KEY, KEY_VALUE_SEPARATOR, config.WorkspaceGitLfsHydrationThrottle);
            }

            mLog.InfoFormat("{0}{1}{2}", WORKSPACE_GIT_LFS_FAILED_HYDRATION_RETRY_DELAY_SECONDS_KEY, KEY_VALUE_SEPARATOR, config.WorkspaceGitLfsFailedHydrationRetryDelaySeconds);

            if (config.UseOrganizations)
            {
                mLog.InfoFormat("{0}{1}{2}", USE_ORGANIZATIONS, KEY_VALUE_SEPARATOR, config.UseOrganizations);
            }

            if (!string.IsNullOrEmpty(config.ServerId))
            {
                mLog.InfoFormat("{0}{1}{2}", SERVER_ID_KEY, KEY_VALUE_SEPARATOR, config.ServerId);
            }

            if (config.Is50KusersTest)
            {
                mLog.InfoFormat("{0}{1}{2}", IS_50K_USERS_TEST, KEY_VALUE_SEPARATOR, config.Is50KusersTest);
            }
        }

        /// <summary>
        /// Builds the key/value map that ParseFile reads from. For example, " blobspath =
        /// /data/blobs " becomes key "blobspath" and value "/data/blobs". Lines are kept in file
        /// order, but the dictionary keeps no order.
        /// </summary>
        internal static Dictionary<string, string> GetIndexedParams(string[] lines) 
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            char[] separator = { KEY_VALUE_SEPARATOR };

            for (int i = 0; i < lines.Length; i++)
            {
                // Trimming first lets indented comment lines and padded keys still match.
                string line = lines[i].Trim();

                if (!IsValidLine(line))
                    continue;

                // Splitting at most once keeps any later '=' inside the value. A connection string
                // such as "x=A=1;B=2" gives key "x" and value "A=1;B=2".
                string[] splitValue = line.Split(separator, 2);

                string key = splitValue[0].TrimEnd();
                // IsValidLine has already required an '=', so the split always yields two parts.
                // "key=" therefore gives an empty string, not null.
                string value = splitValue.Length == 1 ? null : splitValue[1].Trim();

                // Add throws ArgumentException on a repeated key rather than keeping the last
                // occurrence. ParseFile catches that exception and falls back to defaults.
                result.Add(key, value);
            }

            return result;
        }

        /// <summary>
        /// Shows at most the first 8 characters and then appends up to 8 'x' characters. Characters
        /// past that are dropped, so the output length does not reveal the input length for long
        /// values. A null value throws NullReferenceException; the callers check IsNullOrEmpty
        /// first.
        /// </summary>
        public static string ObfuscateKey(string value)
        {
            // Characters are revealed only beyond the first 8 of length. For example, a length of
            // 20 gives min(8, 12) = 8 visible, a length of 10 gives min(8, 2) = 2 visible, and a
            // length of 5 gives max(-3, 0) = 0 visible.
            int visibleLength = Math.Max(Math.Min(MAX_VISIBLE_KEY_LENGTH, value.Length - OBFUSCATED_LENGTH), 0);
            // Lengths 20 and 10 both give 8 'x' characters, and length 5 gives 5. The results are
            // "abcdefghxxxxxxxx", "abxxxxxxxx" and "xxxxx".
            int hiddenLength = Math.Min(OBFUSCATED_LENGTH, value.Length);

            return value.Substring(0, visibleLength) + new string('x', hiddenLength);
        }

        /// <summary>
        /// Masks only the text between "AccountKey=" and the next ';' and keeps the rest of the
        /// connection string readable. When either marker is missing, it masks the whole string
        /// instead.
        /// </summary>
        public static string ObfuscateAzureConnectionString(string value)
        {
            // IndexOf is case-sensitive here, so "accountkey=" is not found and the whole string
            // is masked.
            int startAccountKeyIndex = value.IndexOf(AZURE_ACCOUNTKEY_TAG);
            if (startAccountKeyIndex == INVALID_INDEX)
            {
                return ObfuscateKey(value);
            }

            int startObfuscationIndex = startAccountKeyIndex + AZURE_ACCOUNTKEY_TAG.Length;

            // The search for ';' starts at the tag, so separators earlier in the string are
            // ignored. A key in the last segment with no trailing ';' makes the whole string
            // masked.
            int endAccountKeyIndex = value.IndexOf(AZURE_TAG_SEPARATOR, startAccountKeyIndex);
            if (endAccountKeyIndex == INVALID_INDEX)
            {
                return ObfuscateKey(value);
            }

            // For example, "A=1;AccountKey=ABCDEFGHIJKL;B=2" gives the key "ABCDEFGHIJKL" (12
            // characters), which masks to "ABCD" followed by 8 'x' characters.
            string accountKey = value.Substring(startObfuscationIndex, endAccountKeyIndex - startObfuscationIndex);
            string obfuscatedAccountKey = ObfuscateKey(accountKey);

            // The prefix keeps "AccountKey=", and the suffix starts at the ';'. That example
            // becomes "A=1;AccountKey=ABCDxxxxxxxx;B=2".
            string obfuscatedValue =
                value.Substring(0, startObfuscationIndex) + obfuscatedAccountKey + value.Substring(endAccountKeyIndex);

            return obfuscatedValue;
        }

        /// <summary>
        /// Expects an already trimmed line. Empty lines, comment lines and lines without '=' are
        /// rejected, so a stray word on a line is ignored instead of failing the parse.
        /// </summary>
        static bool IsValidLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;

            // Only a leading '#' marks a comment. A '#' after a value, as in "prefix=a#b", stays
            // part of the value.
            if (line.StartsWith(START_COMMENT_STRING))
                return false;

            return line.Contains(KEY_VALUE_SEPARATOR.ToString());
        }

        /// <summary>
        /// Used for the flag keys (high performance, caches, organizations, test mode, schedules,
        /// backups), not only for high-performance mode as the parameter name suggests.
        /// </summary>
        static bool GetBoolValueFromString(string highPerfomanceModeValue)
        {
            if (StringComparer.OrdinalIgnoreCase.Equals(
                highPerfomanceModeValue, "yes"))
                return true;

            if (StringComparer.OrdinalIgnoreCase.Equals(
                highPerfomanceModeValue, "no"))
                return false;

            // Anything other than yes, no, true or false, such as "1" or "on", throws
            // FormatException, and ParseFile falls back to defaults.
            return bool.Parse(highPerfomanceModeValue);
        }

        /// <summary>
        /// Treats a missing key and an empty value the same way: both return defaultValue.
        /// </summary>
        static string GetValueUsingDefault(
            string key, string defaultValue, Dictionary<string, string> parameters)
        {
            string result;

            if (!parameters.TryGetValue(key, out result) || string.IsNullOrEmpty(result))
                return defaultValue;

            return result;
        }

        /// <summary>
        /// Turns the gigabyte count from the file into bytes. Zero or a negative count becomes
        /// long.MaxValue, the value that BytesToGigabytes writes back as 0. For example, "4" gives
        /// 4294967296 and "-1" gives long.MaxValue.
        /// </summary>
        static long GetBlobDataSize(string settingValue)
        {
            // long.Parse throws on non-numeric text, such as "4GB", and rejects the whole file.
            long sizeInGb = long.Parse(settingValue);

            if (sizeInGb <= 0)
            {
                return long.MaxValue;
            }

            return FsConfParser.GigabytesToBytes(sizeInGb);
        }

        /// <summary>
        /// One logger shared by the static methods: ParseFile reports failures through it, and
        /// LogConfiguration prints the settings.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("FsConfParser");

        /// <summary>
        /// Key names are lowercase and matched exactly, so file keys must be written in lowercase
        /// too. The constants marked internal can be referenced from elsewhere in the assembly; the
        /// private ones only here.
        /// </summary>
        private const string BASE_PATH = "basepath";
        private const string SHARE_BASE_PATH = "sharebasepath";
        private const string BLOBS_PATH = "blobspath";
        private const string PREFIX = "prefix";
        private const string SUFFIX = "suffix";
        private const string MAX_CACHED_TREES = "maxcachedtrees";
        private const string MAX_CACHES_SIZE_IN_GB = "maxcachessizeingb";
        private const string MAX_CACHES_SIZE_PERCENT_TO_FREE = "maxcachessizefreepercent";
        private const string BLOB_DATA_FILE_SIZE = "datafilesize";
        private const string HIGH_PERFORMANCE_MODE_ENABLED = "highperf";
        private const string ENABLE_CACHES = "enablecaches";
        private const string CLEANING_TEMP_PATH = "cleaningtemppath";

        private const string CLOUD_BLOB_WRITE_CACHE_PATH = "cloudblobwritecache";
        private const string CLOUD_BLOB_READ_CACHE_PATH = "cloudblobreadcache";
        internal const string CLOUD_BLOB_DELETE_REQUESTS_STORAGE_PATH =
            "cloudblobdeleterequestsstoragepath";
        private const string CLOUD_BLOB_READ_CACHE_MAX_SIZE_IN_GB =
            "cloudblobreadcachemaxsizeingb";
        private const string CLOUD_BLOB_READ_CACHE_MIN_FREE_DISK_PERCENTAGE =
            "cloudblobreadcacheminfreediskpercentage";
        private const string CLOUD_BLOB_READ_CACHE_FREE_PERCENTAGE_IF_TOO_BIG =
            "cloudblobreadcachefreepercentageiftoobig";
        private const string CLOUD_BLOB_READ_CACHE_REBUILD_FROM_DISK_PERIOD_IN_TIMESPAN =
            "cloudblobreadcacherebuildperiodintimespan";
        private const string CLOUD_BLOB_READ_CACHE_AUTOSAVE_PERIOD_IN_TIMESPAN =
            "cloudblobreadcacheautosaveperiodintimespan";
        private const string CLOUD_BLOB_READ_CACHE_SIZE_LIMIT_CLEAN_PERIOD_IN_TIMESPAN =
            "cloudblobreadcachesizelimitcleanperiodintimespan";
        private const string CLOUD_BLOB_READ_CACHE_OUT_OF_DISK_CLEAN_PERIOD_IN_TIMESPAN =
            "cloudblobreadcacheoutofdiskcleanperiodintimespan";
        private const string CLOUD_BLOB_READ_CACHE_TMP_FILES_CLEAN_PERIOD_IN_TIMESPAN =
            "cloudblobreadcachetmpfilescleanperiodintimespan";
        private const string CLOUD_BLOB_READ_CACHE_TMP_FILES_GRACE_PERIOD_IN_TIMESPAN =
            "cloudblobreadcachetmpfilesgraceperiodintimespan";

        internal const string CLOUD_ACCESS_KEY_ID_S3 = "cloudaccesskeyids3";
        internal const string CLOUD_SECRET_ACCESS_KEY_S3 = "cloudsecretaccesskeys3";
        internal const string CLOUD_REGION_KEY_S3 = "cloudregions3";
        internal const string CLOUD_BUCKET_S3 = "cloudbuckets3";

        internal const string CLOUD_CONNECTION_STRING_AZURE = "cloudconnectionstringazure";

        internal const string CLOUD_SECRET_ID_TENCENT = "cloudsecretidtencent";
        internal const string CLOUD_SECRET_KEY_TENCENT = "cloudsecretkeytencent";
        internal const string CLOUD_BUCKET_TENCENT = "cloudbuckettencent";
        internal const string CLOUD_REGION_TENCENT = "cloudregiontencent";

        internal const string CLOUD_BASE_URI = "cloudbaseuri";

        internal const string CLOUD_GLOBAL_BLOB_THROTTLE_KEY = "cloudglobalblobthrottle";
        internal const string USE_ORGANIZATIONS = "useorganizations";

        const string CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY = "clouddownloadblobthrottle";
        const string CLOUD_EXIST_BLOB_THROTTLE_KEY = "cloudexistblobthrottle";
        const string CLOUD_UPLOAD_BLOB_THROTTLE_KEY = "clouduploadblobthrottle";
        const string CLOUD_DELETE_BLOB_THROTTLE_KEY = "clouddeleteblobthrottle";

        internal const string GOOGLE_CLOUD_PRIVATE_KEY_FILE = "googlecloudprivatekeyfile";
        internal const string GOOGLE_CLOUD_BUCKET_KEY = "googlecloudbucket";
        internal const string GOOGLE_CLOUD_ARCHIVING_ORGS_BUCKET_KEY = "googlecloudarchivingorgsbucket";
        internal const string GOOGLE_CLOUD_COLLAB_BUCKETS_KEY = "googlecloudcollabbuckets";
        internal const string SERVER_ID_KEY = "serverid";
        const string GOOGLE_CLOUD_USE_HTTP_API = "googlecloudusehttpapi";
        internal const string IS_50K_USERS_TEST = "50kuserstest";

        internal const string DELETE_REPOS_ON_SCHEDULE = "deletereposonschedule";
        internal const string DELETE_REPOS_ON_SCHEDULE_GRACE_PERIOD_DAYS = "deletereposonschedulegraceperioddays";
        internal const string ORG_MOVING_CLOUD_DOWNLOAD_BLOB_THROTTLE_KEY = "orgmovingclouddownloadblobthrottle";
        internal const string ORG_MOVING_MIN_WRITE_CACHE_FREE_PERCENTAGE_BEFORE_PAUSING_KEY = "orgmovingminwritecachefreepercentagebeforepausing";
        internal const string ORG_MOVING_MAX_CHUNK_SIZE_IN_BYTES_KEY = "orgmovingmaxchunksizeinbytes";
        internal const string ENABLE_DAILY_BACKUPS = "enabledailybackups";
        internal const string MAX_BACKUPS_TO_KEEP = "maxbackupstokeep";
        internal const string WORKSPACE_GIT_LFS_HYDRATION_THROTTLE_KEY = "workspacegitlfshydrationthrottle";
        internal const string WORKSPACE_GIT_LFS_FAILED_HYDRATION_RETRY_DELAY_SECONDS_KEY = "workspacegitlfsfailedhydrationretrydelayseconds";

        /// <summary>
        /// Compared with StartsWith against the trimmed line, so leading spaces before '#' still
        /// mark a comment.
        /// </summary>
        const string START_COMMENT_STRING = "#";
        /// <summary>
        /// Used by GetIndexedParams to split lines and by LogConfiguration to print them.
        /// WriteFile's "{0}={1}" template must keep the same character.
        /// </summary>
        const char KEY_VALUE_SEPARATOR = '=';

        /// <summary>
        /// The tag includes the '=' so the masked span starts right after it.
        /// </summary>
        const string AZURE_ACCOUNTKEY_TAG = "AccountKey=";
        const string AZURE_TAG_SEPARATOR = ";";
        /// <summary>
        /// The value string.IndexOf returns when the text is not found.
        /// </summary>
        const int INVALID_INDEX = -1;
        const int MAX_VISIBLE_KEY_LENGTH = 8;
        const int OBFUSCATED_LENGTH = 8;
        /// <summary>
        /// 1073741824 fits in an int. It is widened to long when multiplied in GigabytesToBytes and
        /// used as a long divisor in BytesToGigabytes.
        /// </summary>
        const int BYTES_PER_GIGABYTE = 1024 * 1024 * 1024;
    }
}
