/*
 * Executes one schedule file. A polling thread reads the file every minute, enqueues the targets
 * due for the current minute of the day into a BackupQueue it owns, and marks them in progress in
 * the file. The runner is also the queue's listener: success removes a target from the file, and
 * failure clears its in-progress mark so a later poll can enqueue it again. The runner finishes
 * when a read finds the file empty, and Stop ends both the queue and the polling thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Backup.Scheduler.Algorithm;
using DatalayerFs.Backup.Scheduler.Storage;

namespace DatalayerFs.Backup.Scheduler
{
    internal class DailyBackupRunner : BackupQueue.IBackupFinishedListener
    {
        /// <summary>
        /// Building the BackupQueue starts its worker thread right away, before Start; it idles
        /// until something is enqueued.
        /// </summary>
        public DailyBackupRunner(
            StorageFiles storageFiles,
            string scheduleFilePath,
            int maxBackupsToKeep,
            IActiveAlertTopic backupAlertTopic)
        {
            mStorageFiles = storageFiles;
            mScheduleFilePath = scheduleFilePath;
            mBackupAlertTopic = backupAlertTopic;
            mQueue = new BackupQueue(maxBackupsToKeep, this, mBackupAlertTopic);
        }

        internal bool IsFinished()
        {
            lock (mSyncLock)
                return mbIsFinished;
        }

        internal void Start()
        {
            mThread = new Thread(ThreadProc)
            {
                Name = "DailyBackupRunner",
                IsBackground = true
            };

            mThread.Start();
        }

        /// <summary>
        /// The queue is stopped first, which cancels and waits for in-flight backups. Their
        /// listener callbacks take mBackupFinishedLock, not the mSyncLock held here, so they can
        /// finish and the queue's join returns. The pulse then wakes the polling thread from its
        /// one-minute wait.
        /// </summary>
        internal void Stop()
        {
            lock (mSyncLock)
            {
                mQueue.Stop();
                mbIsFinished = true;
                Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
        }

        void ThreadProc(object state)
        {
            try
            {
                LockedStorageFile lockedStorageFile =
                    mStorageFiles.GetBackupScheduleFile(mScheduleFilePath);

                // Called once on the whole file before the first read. StopSingleBackupProgress is
                // the per-target form used by BackupFailed.
                ScheduleFile.StopAllBackupProgress(lockedStorageFile);

                while (true)
                {
                    // Re-read on every pass, so removals and progress changes made by the listener
                    // callbacks are seen.
                    Dictionary<int, List<BackupTarget>> backupTargetsPerTimeFrame =
                        ScheduleFile.GetSchedule(lockedStorageFile);

                    if (backupTargetsPerTimeFrame.Count == 0)
                    {
                        mLog.DebugFormat(
                            "Schedule {0} finished", mScheduleFilePath);
                        mBackupAlertTopic.Info(
                            "Schedule {0} finished", mScheduleFilePath);
                        mbIsFinished = true;
                        return;
                    }

                    mLog.DebugFormat(
                        "Schedule {0}, {1} backups pending",
                        mScheduleFilePath, GetCount(backupTargetsPerTimeFrame));

                    // Minutes since midnight, so 13:47 gives 827. PendingBackupsForTimeFrame.Get
                    // decides which scheduled targets are due for that value.
                    int timeFrame = GetTimeFrame(SystemDateTime.GetDateTime());

                    List<BackupTarget> backupTargets =
                        PendingBackupsForTimeFrame.Get(
                            backupTargetsPerTimeFrame, timeFrame);

                    mLog.DebugFormat(
                        "Enqueuing {0} backups for timeframe {1}, schedule {2}",
                        backupTargets.Count, timeFrame, mScheduleFilePath);

                    // Targets are marked in progress before they are enqueued; the queue's outcome
                    // later removes each one or clears its mark.
                    if (backupTargets.Count > 0)
                    {
                        ScheduleFile.StartBackupProgress(
                            lockedStorageFile, backupTargets);
                        mQueue.Enqueue(backupTargets);
                    }

                    lock (mSyncLock)
                    {
                        if (mbIsFinished)
                            return;

                        // One-minute polling interval; a true return means Stop pulsed.
                        if (Monitor.Wait(
                            mSyncLock, (int)TimeSpan.FromMinutes(1).TotalMilliseconds))
                        {
                            mLog.Info("DailyBackupRunner thread finishing");
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error ends the polling thread after logging and an alert. The queue keeps
                // running until Stop.
                mLog.ErrorFormat(
                    "Error executing schedule {0}: {1}", mScheduleFilePath, ex.Message);
                mLog.DebugFormat(
                    "Stacktrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
                mBackupAlertTopic.Error(
                    "Error executing schedule {0}: {1}", mScheduleFilePath, ex.Message);
            }
        }

        /// <summary>
        /// Counts only targets that are not in progress, for the log line; a target listed under
        /// two time frames counts twice.
        /// </summary>
        static int GetCount(Dictionary<int, List<BackupTarget>> schedule)
        {
            int count = 0;
            foreach (List<BackupTarget> backupTargets in schedule.Values)
            {
                foreach (BackupTarget backupTarget in backupTargets)
                {
                    if (!backupTarget.IsInProgress)
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Drops seconds, so the result is in the range 0 to 1439.
        /// </summary>
        static int GetTimeFrame(System.DateTime utcDate)
        {
            return (int)utcDate.TimeOfDay.TotalMinutes;
        }

        /// <summary>
        /// Runs on a queue worker thread. mBackupFinishedLock serialises file updates from parallel
        /// backups, and the removal means the next poll no longer sees the target.
        /// </summary>
        void BackupQueue.IBackupFinishedListener.BackupFinishedOk(BackupTarget target)
        {
            lock (mBackupFinishedLock)
            {
                LockedStorageFile lockedStorageFile =
                    mStorageFiles.GetBackupScheduleFile(mScheduleFilePath);

                mLog.DebugFormat(
                    "Backup for {0} in orgId {1} finished ok. Removing from the schedule file {2}.",
                    Codice.CM.Server.ReadOnly.BackupTargetIds.IsRepositoriesId(target.RepId) ? "repositories" : "repository " + target.RepId,
                    target.OrgId,
                    mScheduleFilePath);

                ScheduleFile.RemoveBackup(lockedStorageFile, target);
            }
        }

        /// <summary>
        /// Clears the in-progress mark for this target only, so a later poll can enqueue it again.
        /// </summary>
        void BackupQueue.IBackupFinishedListener.BackupFailed(BackupTarget target)
        {
            lock (mBackupFinishedLock)
            {
                LockedStorageFile lockedStorageFile =
                    mStorageFiles.GetBackupScheduleFile(mScheduleFilePath);

                mLog.DebugFormat(
                    "Backup for {0} in orgId {1} finished KO. " +
                    "Setting it as not in progress in schedule file {2} so it gets retried again.",
                    Codice.CM.Server.ReadOnly.BackupTargetIds.IsRepositoriesId(target.RepId) ? "repositories" : "repository " + target.RepId,
                    target.OrgId,
                    mScheduleFilePath);

                ScheduleFile.StopSingleBackupProgress(lockedStorageFile, target);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("DailyBackupRunner");

        readonly object mSyncLock = new object();
        /// <summary>
        /// Kept separate from mSyncLock so callbacks never wait on the thread that holds mSyncLock
        /// during Stop.
        /// </summary>
        readonly object mBackupFinishedLock = new object();
        readonly string mScheduleFilePath;
        readonly StorageFiles mStorageFiles;
        readonly IActiveAlertTopic mBackupAlertTopic;
        readonly BackupQueue mQueue;

        Thread mThread;
        /// <summary>
        /// Written by the polling thread when the schedule empties, and by Stop.
        /// </summary>
        bool mbIsFinished;
    }
}
