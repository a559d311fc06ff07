/*
 * Builds the paths used under the cloud config folder: the folder itself, per-organization
 * subfolders, the submit numbers file, and per-day activity folders under "activity" that hold the
 * active organization, usage and baseline files. The base folder comes from a static test override
 * when one is set. Otherwise it comes from the server configuration, resolved against ServerPath
 * when relative. GetActivityFolder, GetFileToUploadActivityFolder and
 * GetOrganizationFilePathFromBasePath create their directory on every call. The date and
 * submit-number getters create the directory only when their flag is true. SetForTesting and Reset
 * change one static value that every later call sees.
 */
using System;

using System.IO;
using DatalayerFs.Cloud;

namespace Codice.CM.Server.Cloud
{
    public static class CloudConfigFolder
    {
        public static string GetCloudConfigFolder()
        {
            // An empty override, which is what Reset stores, falls through to the configured path.
            if (!string.IsNullOrEmpty(mCustomPath))
                return mCustomPath;

            string cloudConfigPath = ServerConf.Get().GetCloudConfigPath();

            // A relative value such as "cloud" becomes ServerPath/cloud, while a rooted value is
            // used unchanged.
            return Path.IsPathRooted(cloudConfigPath) ?
                cloudConfigPath :
                Path.Combine(ServerPath.Get(), cloudConfigPath);
        }

        public static void SetForTesting(string path)
        {
            mCustomPath = path;
        }

        public static void Reset()
        {
            mCustomPath = string.Empty;
        }

        /// <summary>
        /// Unlike GetOrganizationFilePath, this does not create the organization folder.
        /// </summary>
        public static string GetCloudConfigFolderForOrganization(uint orgId)
        {
            return Path.Combine(
                GetCloudConfigFolder(),
                OrganizationFolder.Get(orgId));
        }

        public static string GetOrganizationFilePath(uint orgId, string file)
        {
            return GetOrganizationFilePathFromBasePath(
                GetCloudConfigFolder(), orgId, file);
        }

        public static string GetSubmitNumbersFilePath(bool ensureDirectoryExists)
        {
            string cloudConfig = GetCloudConfigFolder();

            if (ensureDirectoryExists)
                EnsureDirectoryExists.Create(cloudConfig);

            return Path.Combine(cloudConfig, SUBMIT_NUMBERS_FILE);
        }

        /// <summary>
        /// The flag only controls the per-day folder; the parent activity folder is created anyway
        /// by GetActivityFolder.
        /// </summary>
        public static string GetActiveOrganizationsFilePathForDate(
            DateTime utcDate, bool ensureDirectoryExist)
        {
            return Path.Combine(
                GetActivityFolderForDate(utcDate, ensureDirectoryExist),
                ACTIVE_ORGANIZATIONS_FILE);
        }

        public static string GetActiveOrganizationsUsageFilePathForDate(
            DateTime utcDate, bool ensureDirectoryExists)
        {
            return Path.Combine(
                GetActivityFolderForDate(utcDate, ensureDirectoryExists),
                ACTIVE_ORGANIZATIONS_USAGE_FILE);
        }

        public static string GetMonthlyUsageBaselineFilePathForDate(
            DateTime utcDate, bool ensureDirectoryExists)
        {
            return Path.Combine(
                GetActivityFolderForDate(utcDate, ensureDirectoryExists),
                MONTHLY_USAGE_BASELINE_FILE);
        }

        public static string GetMonthlyUsageBaselinePendingFilePathForDate(
            DateTime utcDate, bool ensureDirectoryExists)
        {
            return Path.Combine(
                GetActivityFolderForDate(utcDate, ensureDirectoryExists),
                MONTHLY_USAGE_BASELINE_PENDING_FILE);
        }

        public static string GetActivityFolderForDate(DateTime utcDate, bool ensureDirectoryExists)
        {
            // Only the date part of the value appears in the folder name, so all times on the same
            // day share one folder; the value is not converted to UTC here.
            string activityFolder = Path.Combine(
                GetActivityFolder(), utcDate.ToString("yyyy-MM-dd"));

            if (ensureDirectoryExists)
                EnsureDirectoryExists.Create(activityFolder);

            return activityFolder;
        }

        public static string GetActivityFolder()
        {
            // The directory is created on every call, so callers receive a path that exists.
            string activityFolder = Path.Combine(GetCloudConfigFolder(), ACTIVITY_FOLDER);
            EnsureDirectoryExists.Create(activityFolder);
            return activityFolder;
        }

        public static string GetFileToUploadActivityFolder()
        {
            string activityFolder = Path.Combine(GetCloudConfigFolder(), FILE_UPLOAD_ACTIVITY_FOLDER);
            EnsureDirectoryExists.Create(activityFolder);
            return activityFolder;
        }

        public static string GetOrganizationFilePathFromBasePath(
            string basePath, uint orgId, string file)
        {
            string orgFolder = Path.Combine(
                basePath, OrganizationFolder.Get(orgId));
            // The organization folder is created even when the caller only needs the path, so a
            // file can be written there straight away.
            EnsureDirectoryExists.Create(orgFolder);

            return Path.Combine(orgFolder, file);
        }

        /// <summary>
        /// The override is static and shared by all callers; an empty string means no override is
        /// active.
        /// </summary>
        static string mCustomPath = string.Empty;

        const string SUBMIT_NUMBERS_FILE = "submitnumbers.dat";
        const string ACTIVE_ORGANIZATIONS_FILE = "activeorganizations.dat";
        const string ACTIVE_ORGANIZATIONS_USAGE_FILE = "activeorganizationsusage.json";
        const string MONTHLY_USAGE_BASELINE_FILE = "monthlyusagebaseline.dat";
        const string MONTHLY_USAGE_BASELINE_PENDING_FILE = "monthlyusagebaseline.pending";
        const string ACTIVITY_FOLDER = "activity";
        const string FILE_UPLOAD_ACTIVITY_FOLDER = "filetouploadactivity";
    }
}
