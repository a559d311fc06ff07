using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Codice.LogWrapper;

using DatalayerFs.WritingActivity;
using DatalayerFs.Serializers;
using DatalayerFs.Backup.Scheduler.Storage;

namespace DatalayerFs.Backup.Scheduler.Algorithm
{
    /// <summary>
    /// Plans backup times for the day. Daily backups follow past writing activity and ad-hoc
    /// backups are spread evenly. Each schedule maps a time frame (daily) or a minute of the day
    /// (ad hoc) to the targets backed up then.
    /// </summary>
    public static class BuildDailyBackupSchedule
    {
        public interface IGetBackupTargets
        {
            Dictionary<uint, List<BackupTarget>> ByOrgId(DateTime utcToday, int activityWindowSizeDays);
            List<BackupTarget> All();
            List<BackupTarget> AllActiveSinceDate(DateTime utcDate);
        }

        // Assumes that peak time resources are in accordance with total writing operations per timeframe (especially cloud storage resources 
        // and I/O wait when uploading repository data files).
        //
        // Example: with a bucket size of 15 minutes, there are 96 timeframes. Each one of them gets a weight based on
        // how busy a repository usually is at that time over the activity window.
        // Once those weighed timeframes are sorted by weight (least to most), each repository is assigned a specific time for its daily backups:
        // the timeframe where it has the least activity.
        public static Dictionary<int, List<BackupTarget>> BuildForDate(IGetBackupTargets getBackupTargets, 
                                                                       DateTime utcToday, 
                                                                       int timeFrameBucketSizeMinutes, 
                                                                       int activityWindowSizeDays)
        {
            Stopwatch watch = Stopwatch.StartNew();

            var timeFrameUsage = new List<TimeFrameList>();

            Dictionary<uint, List<BackupTarget>> repositoriesByOrgId = getBackupTargets.ByOrgId(utcToday, activityWindowSizeDays);
            WritingActivityStorage.IDeleteFile safeFileDelete = new SafelyDeleteFile();

            foreach (uint orgId in repositoriesByOrgId.Keys)
            {
                // Old activity files are pruned before the window is read. SafelyDeleteFile logs
                // failures instead of throwing, so a file that can't be deleted does not stop the
                // schedule.
                WritingActivityStorage.DeleteOldActivityFiles(orgId, utcToday, activityWindowSizeDays, safeFileDelete);

                // Reads days 1 to activityWindowSizeDays back, so today is never read and index 0
                // is yesterday: a window of 7 on the 10th reads the 9th down to the 3rd.
                // activityWindowSizeDays must be at least 1, otherwise First() below throws as
                // soon as an org has a target.
                List<List<RepositoryWritingActivityRow>> rowsPerDay = (from days in Enumerable.Range(1, activityWindowSizeDays)
                                                                       select RepositoryWritingActivityStorage.GetFilePath(orgId, utcToday.AddDays(-days)))
                                                                       .Select(RepositoryWritingActivityStorage.ReadAll)
                                                                       .ToList();

                List<BackupTarget> backupTargetsForOrgId = repositoriesByOrgId[orgId];

                foreach (BackupTarget target in backupTargetsForOrgId)
                {
                    var rowsPerDayIncludeCurrentRepositoryId = (from rowsPerDay2 in rowsPerDay 
                                                                select (from row in rowsPerDay2
                                                                        where row.RepId.Equals(target.RepId)
                                                                        select row).ToList()).ToList();

                    if (rowsPerDayIncludeCurrentRepositoryId.First().Count == 0)
                    {
                        // There isn't any writing activity on this repository on the previous day. This means
                        // that it doesn't count as an active repository, so we need to ignore it.
                        continue;
                    }

                    // Days with no rows for this repository are dropped, so they add nothing to
                    // the weighting. Yesterday always has rows here, so the list is never empty.
                    var weekRowsByDay = (from rowsPerDay2 in rowsPerDayIncludeCurrentRepositoryId
                                         where rowsPerDay2.Count > 0
                                         select rowsPerDay2)
                                        .ToList();

                    var weekBucketByDay = (from rowsPerDay2 in weekRowsByDay
                                           select BuildDailyActivityDistribution.Build(rowsPerDay2, timeFrameBucketSizeMinutes)).ToList();

                    Dictionary<int, double> weightedTimeFrames = BuildWeightedTimeFrames.Build(weekBucketByDay);

                    // Lowest weight first. Only the first element is used when the schedule is
                    // built.
                    List<int> sortedTimeFrameList = SortWeightedTimeFrames.GetSortedTimeFrames(weightedTimeFrames);

                    // Only repositories active yesterday reach this list, so the logged count is
                    // backups scheduled, not targets read.
                    timeFrameUsage.Add(new TimeFrameList()
                    {
                        BackupTarget = target,
                        SortedTimeFrames = sortedTimeFrameList
                    });
                }
            }

            Dictionary<int, List<BackupTarget>> schedule = BuildBackupSchedule(timeFrameUsage);

            mLog.DebugFormat("Scheduled {0} backups for today in {1} ms.",
                timeFrameUsage.Count, watch.ElapsedMilliseconds);

            return schedule;
        }

        // Scheduled ad-hoc backups will be distributed equidistantly over the given window span.
        //
        // Example:
        // - window span: 60 minutes
        // - bucket size: 15 minutes
        // 
        // This means we'll get four buckets and the backups will be evenly distributed into these buckets starting from minute zero.
        public static Dictionary<int, List<BackupTarget>> BuildAdHoc(List<BackupTarget> backupTargets,
                                                                     DateTime utcStartDateTime,
                                                                     TimeSpan backupWindowSpan,
                                                                     int timeFrameBucketSizeMinutes)
        {
            Dictionary<int, List<BackupTarget>> schedule = new Dictionary<int, List<BackupTarget>>();

            // bucketCount may be fractional. For example, 50 minutes with 15-minute buckets gives
            // 3.33, and the loop below runs buckets 0 to 3, which is four buckets.
            double bucketCount = backupWindowSpan.TotalMinutes / timeFrameBucketSizeMinutes;
            // Rounded up so every target fits. For example, 10 targets over 4 buckets gives 3 per
            // bucket, filled 3, 3, 3, 1. With no targets this is 0 and the schedule comes back
            // empty.
            int backupsPerBucket = (int)Math.Ceiling(backupTargets.Count / bucketCount);

            for (int bucket = 0; bucket < bucketCount; ++bucket)
            {
                // Keys are minutes of the day and wrap at midnight: a 23:30 start with 15-minute
                // buckets yields 1410, 1425, 0, 15. Add throws if two buckets map to the same
                // minute, so the window must stay under a day.
                int minuteOfDay = GetMinuteOfDay(utcStartDateTime.AddMinutes(bucket * timeFrameBucketSizeMinutes));

                List<BackupTarget> backupTargetsPerBucket = backupTargets.Skip(bucket * backupsPerBucket)
                                                                         .Take(backupsPerBucket).ToList();

                // Rounding up can leave trailing buckets empty. For example, 5 targets over 4
                // buckets fills 2, 2, 1 and stops there.
                if (backupTargetsPerBucket.Count == 0)
                {
                    // There are not enough repositories to fill another bucket, bail out
                    break;
                }

                schedule.Add(minuteOfDay, backupTargetsPerBucket);
            }

            return schedule;
        }

        /// <summary>
        /// Each target goes into its lowest-weight frame. Targets sharing a frame are grouped in
        /// input order, with no limit per frame. SortedTimeFrames must not be empty.
        /// </summary>
        static Dictionary<int, List<BackupTarget>> BuildBackupSchedule(List<TimeFrameList> timeFrames)
        {
            var schedule = new Dictionary<int, List<BackupTarget>>();

            foreach (var target in timeFrames)
            {
                int timeFrame = target.SortedTimeFrames[0];
                List<BackupTarget> targetsByTimeFrame;
                if (!schedule.TryGetValue(timeFrame, out targetsByTimeFrame))
                {
                    targetsByTimeFrame = new List<BackupTarget>();
                    schedule.Add(timeFrame, targetsByTimeFrame);
                }

                targetsByTimeFrame.Add(target.BackupTarget);
            }

            return schedule;
        }

        static int GetMinuteOfDay(DateTime dateTime)
        {
            // Seconds are truncated, so 10:15:40 becomes 615.
            return (int)dateTime.TimeOfDay.TotalMinutes;
        }

        /// <summary>
        /// Pairs a target with its time frames, lowest weight first.
        /// </summary>
        class TimeFrameList
        {
            internal BackupTarget BackupTarget;
            internal List<int> SortedTimeFrames;
        }

        /// <summary>
        /// Missing files are skipped. Delete errors are logged rather than thrown: the message at
        /// error level, the stack trace only at debug.
        /// </summary>
        class SafelyDeleteFile : WritingActivityStorage.IDeleteFile
        {
            void WritingActivityStorage.IDeleteFile.Delete(string file)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat("Unable to delete file '{0}': {1}", file, e.Message);
                    mLog.DebugFormat("Stack trace:{0}{1}", Environment.NewLine, e.StackTrace);
                }
            }
        }

        static readonly ILog mLog = Codice.LogWrapper.LogManager.GetLogger("BuildDailyBackupSchedule");
    }
}
