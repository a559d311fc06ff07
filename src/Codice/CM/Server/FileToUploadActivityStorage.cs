/*
 * Keeps one empty marker file per repository and UTC day on which files to upload arrived, so a
 * cleanup can find repositories with old upload data and remove the markers. Write creates the
 * folders and the marker on demand. GetActivityOlderThan walks the org and repository folders and
 * collects those holding a day before a given date. DeleteActivityFilesOlderThan then removes
 * those days, and the repository folder once it is empty. Both readers go through
 * GetDayFilesOlderThan, so only files whose names parse as yyyyMMdd count as days.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Server
{
    /// <summary>
    /// Records the days on which a repository received files to upload, so the cleanup only
    /// visits repositories with old upload data. Each day is an empty marker file:
    /// basePath/orgId/repId/yyyyMMdd.
    /// </summary>
    public static class FileToUploadActivityStorage
    {
        public static void Write(uint orgId, RepId repId, DateTime utcDate, string basePath)
        {
            string repFolder = GetRepositoryFolder(orgId, repId, basePath);
            // The time of day is dropped and the invariant culture is used, so every write during
            // one UTC day names the same file.
            string dayFile = Path.Combine(
                repFolder, utcDate.ToString(DAY_FORMAT, CultureInfo.InvariantCulture));

            // An existing marker returns early, so repeated writes on the same day only check the
            // disk.
            if (File.Exists(dayFile))
                return;

            // Creates any missing org and repository folders in one call, and does nothing when
            // they already exist.
            Directory.CreateDirectory(repFolder);

            // The file is opened with OpenOrCreate and shared read/write, so two writers of the
            // same day both succeed. The stream is closed at once, because only the file's name
            // carries information.
            using (new FileStream(dayFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
            }
        }

        /// <summary>
        /// The repositories holding at least one activity day before the day of oldUtcDate.
        /// </summary>
        public static HashSet<OrgIdAndRepIdCacheKey> GetActivityOlderThan(
            DateTime oldUtcDate, string basePath)
        {
            HashSet<OrgIdAndRepIdCacheKey> result = new HashSet<OrgIdAndRepIdCacheKey>(
                new OrgIdAndRepIdCacheKeyEqualityComparer());

            if (!Directory.Exists(basePath))
                return result;

            foreach (string orgFolder in Directory.GetDirectories(basePath))
            {
                uint orgId;
                // Folders whose names are not an unsigned number are skipped.
                if (!uint.TryParse(Path.GetFileName(orgFolder), out orgId))
                    continue;

                foreach (string repFolder in Directory.GetDirectories(orgFolder))
                {
                    RepId repId = RepIdFromString.Get(Path.GetFileName(repFolder));

                    // Folder names that RepIdFromString resolves to RepId.Invalid are skipped.
                    if (repId.Equals(RepId.Invalid))
                        continue;

                    if (GetDayFilesOlderThan(repFolder, oldUtcDate).Count > 0)
                        result.Add(new OrgIdAndRepIdCacheKey(orgId, repId));
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes the activity days before the day of oldUtcDate, and the repository folder when
        /// no day is left.
        /// </summary>
        public static void DeleteActivityFilesOlderThan(
            uint orgId, RepId repId, DateTime oldUtcDate, string basePath)
        {
            string repFolder = GetRepositoryFolder(orgId, repId, basePath);

            if (!Directory.Exists(repFolder))
                return;

            foreach (string dayFile in GetDayFilesOlderThan(repFolder, oldUtcDate))
                File.Delete(dayFile);

            try
            {
                // A marker written between the listing and the delete makes Directory.Delete throw
                // IOException on a non-empty folder, which the catch below absorbs.
                if (Directory.GetFileSystemEntries(repFolder).Length == 0)
                    Directory.Delete(repFolder);
            }
            catch (IOException ex)
            {
                // A new activity day written meanwhile keeps the folder.
                mLog.DebugFormat("Activity folder {0} kept: {1}", repFolder, ex.Message);
            }
        }

        static List<string> GetDayFilesOlderThan(string repFolder, DateTime oldUtcDate)
        {
            List<string> result = new List<string>();

            foreach (string dayFile in Directory.GetFiles(repFolder))
            {
                DateTime day;
                // Files not named exactly yyyyMMdd are left out, so they are never deleted.
                if (!DateTime.TryParseExact(
                        Path.GetFileName(dayFile), DAY_FORMAT, CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out day))
                    continue;

                // The comparison is against the date part only. With oldUtcDate at any hour of day
                // D, only markers of days before D qualify, and D's own marker is kept.
                if (day < oldUtcDate.Date)
                    result.Add(dayFile);
            }

            return result;
        }

        static string GetRepositoryFolder(uint orgId, RepId repId, string basePath)
        {
            return Path.Combine(basePath, orgId.ToString(), repId.ToString());
        }

        const string DAY_FORMAT = "yyyyMMdd";

        static readonly ILog mLog = LogManager.GetLogger("FileToUploadActivityStorage");
    }
}
