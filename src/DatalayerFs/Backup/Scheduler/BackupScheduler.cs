/*
 * Drives daily backups. A background thread first resumes schedule files left from earlier days,
 * then once per day builds or reopens the current day's schedule file and hands it to a new
 * DailyBackupRunner. The scheduler only writes schedules; each runner polls its file and feeds
 * targets to its own BackupQueue. Runners are kept in mRunners under mSyncLock, so Stop can stop
 * every one before joining the scheduler thread, and finished runners are pruned after each daily
 * wait. Start must run before Stop, since Stop joins the thread that Start creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Codice.LogWrapper;
using Newtonsoft.Json;
using DatalayerFs.Backup.Scheduler.Algorithm;
using DatalayerFs.Backup.Scheduler.Storage;
using Codice.CM.Server;

namespace DatalayerFs.Backup.Scheduler
{
    public class BackupScheduler
    {
        /// <summary>
        /// Only stores its arguments; nothing runs until Start.
        /// </summary>
        public BackupScheduler(
            StorageFiles storageFiles,
            int maxBackupsToKeep,
            IActiveAlertTopic backupAlertTopic)
        {
            mStorageFiles = storageFiles;
            mMaxBackupsToKeep = maxBackupsToKeep;
            mBackupAlertTopic = backupAlertTopic;
        }

        internal void Start()
        {
            mThread = new Thread(ThreadProc)
            {
                Name = "BackupScheduler",
                IsBackground = true
            };
            mThread.Start();
        }

        /// <summary>
        /// Runners are stopped one by one while mSyncLock is held. Each runner's Stop joins its
        /// queue and thread, so this can block until in-flight backups return. The pulse then wakes
        /// the scheduler from either of its waits. The join is outside the lock because the thread
        /// needs the lock to exit.
        /// </summary>
        internal void Stop()
        {
            lock (mSyncLock)
            {
                foreach (DailyBackupRunner runner in mRunners)
                    runner.Stop();

                mbIsFinished = true;
                Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
        }

        /// <summary>
        /// First deletes the schedule files that CheckEmptyScheduleFile reports as empty, then
        /// picks up every remaining schedule file other than the one for utcNow. Each pending file
        /// has all its backups moved to time frame 0, the lowest value
        /// DailyBackupRunner.GetTimeFrame can produce, and gets its own runner. A failure is logged
        /// and alerted, and runners already started for earlier files keep running.
        /// </summary>
        internal void ProcessPendingBackups(DateTime utcNow)
        {
            string currentSchedulePath = mStorageFiles.Paths.GetBackupScheduleFile(utcNow);

            try
            {
                ScheduleStorage.DeleteEmptySchedules(
                    mStorageFiles.Paths.GetBackupScheduleFolder(),
                    currentSchedulePath,
                    new CheckEmptyScheduleFile(mStorageFiles));

                List<string> pendingBackupSchedules =
                    ScheduleStorage.GetPendingSchedulesFiles(
                        mStorageFiles.Paths.GetBackupScheduleFolder(),
                        currentSchedulePath);

                foreach (string scheduleFile in pendingBackupSchedules)
                {
                    mLog.DebugFormat("Executing pending backup schedule {0}", scheduleFile);

                    LockedStorageFile lockedStorageFile =
                        mStorageFiles.GetBackupScheduleFile(scheduleFile);

                    ScheduleFile.SetTimeFrameForAllBackups(lockedStorageFile, 0);

                    DailyBackupRunner runner = new DailyBackupRunner(
                        mStorageFiles, scheduleFile, mMaxBackupsToKeep, mBackupAlertTopic);

                    // Added under mSyncLock because Stop and the pruning in ThreadProc read or
                    // change mRunners from other threads.
                    lock (mSyncLock)
                        mRunners.Add(runner);

                    runner.Start();
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error processing pending backups: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}{1}", Environment.NewLine, ex.StackTrace);
                mBackupAlertTopic.Error("Error processing pending backups: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reuses today's schedule file when it already exists, for example after a restart on the
        /// same day, and builds one only when it is missing. The build uses 15-minute buckets and a
        /// 7-day activity window. An empty result returns without creating a runner; otherwise a
        /// new DailyBackupRunner is started for the file.
        /// </summary>
        internal void ProcessTodayBackups(DateTime utcNow)
        {
            try
            {
                string scheduleFilePath = mStorageFiles.Paths.GetBackupScheduleFile(utcNow);

                if (!File.Exists(scheduleFilePath))
                {
                    using var scope = BackupApm.StartDailyScheduleScope();

                    Dictionary<int, List<BackupTarget>> schedule =
                        BuildDailyBackupSchedule.BuildForDate(
                            new GetBackupTargets(mStorageFiles),
                            utcNow,
                            TIME_FRAME_BUCKET_SIZE_MINUTES,
                            ACTIVITY_WINDOW_SIZE_DAYS);

                    if (schedule.Count == 0)
                    {
                        mLog.DebugFormat("No activity found for today.");
                        return;
                    }

                    // The path returned by WriteCompleteSchedule replaces the one computed above,
                    // and the runner opens that path.
                    scheduleFilePath = ScheduleFile.WriteCompleteSchedule(
                        schedule, utcNow, mStorageFiles);

                    var scheduleString = GetScheduleString(schedule);
                    scope.Span.SetTag("schedule", scheduleString);

                    mLog.DebugFormat(
                        "Created backup schedule {0}", scheduleFilePath);
                    mLog.DebugFormat(
                        "Schedule data: {0}{1}",
                        Environment.NewLine,
                        JsonConvert.SerializeObject(schedule));

                    EmitActiveAlertForCreatedBackupSchedule(schedule, mBackupAlertTopic);
                }

                mLog.DebugFormat("Executing backup schedule {0}", scheduleFilePath);
                mBackupAlertTopic.Info("Executing backup schedule {0}", scheduleFilePath);

                DailyBackupRunner runner =
                    new DailyBackupRunner(
                        mStorageFiles,
                        scheduleFilePath,
                        mMaxBackupsToKeep,
                        mBackupAlertTopic);

                lock (mSyncLock)
                    mRunners.Add(runner);

                runner.Start();
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error processing backup schedule for today: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}{1}", Environment.NewLine, ex.StackTrace);
                mBackupAlertTopic.Error(
                    "Error processing backup schedule for today: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Counts distinct OrgIds and every target across all time frames. For example, org 5 with
        /// two targets in frame 0 and org 7 with one target in frame 15 gives 2 organizations and 3
        /// repositories. The second figure is a count of targets, not of distinct repository IDs.
        /// </summary>
        static void EmitActiveAlertForCreatedBackupSchedule(
            Dictionary<int, List<BackupTarget>> schedule,
            IActiveAlertTopic topic)
        {
            var activeOrgIds = new HashSet<uint>();
            var repositories = 0;

            foreach (var backupTargets in schedule.Values)
            {
                foreach (var target in backupTargets)
                {
                    activeOrgIds.Add(target.OrgId);
                    repositories++;
                }
            }

            topic.Info(
                "Created a backup schedule for {0} organizations with activity. A total of {1} repositories will be backed up!",
                activeOrgIds.Count,
                repositories);
        }

        /// <summary>
        /// Waits five minutes before any work, or returns if Stop pulses first. Pending schedules
        /// are then resumed once, and the daily loop begins. A true Wait anywhere means Stop pulsed
        /// and the thread ends.
        /// </summary>
        void ThreadProc(object state)
        {
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                if (Monitor.Wait(mSyncLock, (int)TimeSpan.FromMinutes(5).TotalMilliseconds))
                {
                    mLog.Info("BackupScheduler thread finishing");
                    return;
                }
            }

            mLog.Info("BackupScheduler thread work starting!");
            ProcessPendingBackups(SystemDateTime.GetDateTime());

            while (true)
            {
                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;
                }

                DateTime today = SystemDateTime.GetDateTime();
                mLog.InfoFormat(
                    "Starting backups for date {0:yyyy/MM/dd}", today);
                ProcessTodayBackups(today);

                lock (mSyncLock)
                {
                    if (mbIsFinished)
                        break;

                    DateTime todayUtc = SystemDateTime.GetDateTime();

                    // If processing started just before midnight and this check runs after it, the
                    // loop restarts at once for the new date. That continue also skips the wait
                    // and the pruning below.
                    if (today.Date < todayUtc.Date)
                    {
                        mLog.WarnFormat(
                            "Backups for day {0:yyyy/MM/dd} finished on {1:yyyy/MM/dd}. Won't wait to start processing today's " +
                            "backups!",
                            today, todayUtc);
                        continue;
                    }

                    // The wait ends at the next day unless Stop pulses first.
                    int timeout = SleepTime.MillisecondsUntilNextDay(todayUtc);

                    mLog.InfoFormat(
                        "BackupScheduler thread is going to wait for {0:g} until next run",
                        TimeSpan.FromMilliseconds(timeout));

                    if (Monitor.Wait(mSyncLock, timeout))
                    {
                        mLog.Info("BackupScheduler thread finishing...");
                        break;
                    }
                }

                // Runs after each timed-out daily wait. Runners report finished once their
                // schedule file is empty or after Stop.
                lock (mSyncLock)
                {
                    // remove finished runners
                    mRunners.RemoveAll(r => r.IsFinished());
                }
            }
        }

        /// <summary>
        /// Renders each key as minutes after midnight: key 90 prints timeframe 90, then 01:30 in
        /// the current culture's short-time form, then the target count. Only the time of
        /// DateTime.UtcNow.Date plus the key matters, not the calendar date.
        /// </summary>
        static string GetScheduleString(Dictionary<int, List<BackupTarget>> schedule)
        {
            var scheduleStringBuilder = new StringBuilder();
            foreach (int entry in schedule.Keys)
            {
                scheduleStringBuilder.AppendLine(
                    $"timeframe {entry} ({DateTime.UtcNow.Date.AddMinutes(entry).ToShortTimeString()}): {schedule[entry].Count} repos");
            }

            return scheduleStringBuilder.ToString();
        }

        static readonly ILog mLog = LogManager.GetLogger("BackupScheduler");

        /// <summary>
        /// Width in minutes of each schedule bucket, passed to
        /// BuildDailyBackupSchedule.BuildForDate.
        /// </summary>
        internal const int TIME_FRAME_BUCKET_SIZE_MINUTES = 15;
        /// <summary>
        /// Number of past days of activity passed to the schedule build.
        /// </summary>
        const int ACTIVITY_WINDOW_SIZE_DAYS = 7;
        const int FIRST_TIMEFRAME_OF_DAY = 0;

        readonly object mSyncLock = new object();
        readonly List<DailyBackupRunner> mRunners = new List<DailyBackupRunner>();
        readonly int mMaxBackupsToKeep;
        readonly StorageFiles mStorageFiles;
        readonly IActiveAlertTopic mBackupAlertTopic;

        Thread mThread;
        bool mbIsFinished;
    }
}
