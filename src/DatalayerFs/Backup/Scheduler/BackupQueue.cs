/*
 * Runs batches of backup targets on one background worker thread. Each target's storage directory
 * is copied through DirectoryBackup in a bounded parallel loop, and every outcome is reported to a
 * finish listener. Callers hand in whole lists with Enqueue; the worker takes one list at a time,
 * runs it to completion, then waits up to a second before looking again. Stop, Enqueue and the
 * worker share mSyncLock, mQueue and mbIsFinished, and Stop also cancels the token that every
 * running copy and cleanup receives. The thread starts inside the constructor, so a queue is live
 * as soon as it exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Codice.CM.Server;
using Codice.CM.Server.ReadOnly;
using Codice.LogWrapper;
using DatalayerFs.Backup.Scheduler.Algorithm;
using DatalayerFs.Backup.Scheduler.Storage;

namespace DatalayerFs.Backup.Scheduler
{
    internal class BackupQueue
    {
        /// <summary>
        /// Both methods are called from Parallel.ForEach worker threads, possibly at the same time
        /// for different targets, so implementations need their own locking.
        /// </summary>
        internal interface IBackupFinishedListener
        {
            void BackupFinishedOk(BackupTarget target);
            void BackupFailed(BackupTarget target);
        }

        /// <summary>
        /// Starts the worker before returning; maxBackupsToKeep is only used for old-copy cleanup
        /// after a backup that uploaded data.
        /// </summary>
        internal BackupQueue(
            int maxBackupsToKeep,
            IBackupFinishedListener finishListener,
            IActiveAlertTopic backupAlertTopic)
        {
            mMaxBackupsToKeep = maxBackupsToKeep;
            mFinishListener = finishListener;
            mThread = new Thread(new ParameterizedThreadStart(ThreadProc))
            {
                Name = "BackupQueue",
                IsBackground = true
            };
            mBackupAlertTopic = backupAlertTopic;
            mThread.Start();
        }

        /// <summary>
        /// Order matters. The flag blocks new Enqueue calls and new per-target work, Cancel aborts
        /// copies already running, and Pulse wakes the worker out of its one-second wait. Join is
        /// outside the lock because the worker needs mSyncLock to see the flag and exit.
        /// </summary>
        internal void Stop()
        {
            lock (mSyncLock)
            {
                mbIsFinished = true;
                mCancellationTokenSource.Cancel();
                Monitor.Pulse(mSyncLock);
            }

            mThread.Join();
        }

        /// <summary>
        /// The list reference is queued as one unit and later processed as one parallel batch;
        /// calls made after Stop are dropped without notice.
        /// </summary>
        internal void Enqueue(List<BackupTarget> backups)
        {
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;

                mQueue.Enqueue(backups);
            }
        }

        /// <summary>
        /// Each pass takes at most one batch under the lock and processes it outside the lock, so
        /// Enqueue and Stop are never blocked by a running backup. It then waits one second; a true
        /// return from Monitor.Wait means Stop pulsed, so the thread exits. Enqueue does not pulse,
        /// so three queued batches run one after another with a one-second wait between each.
        /// Exceptions are logged and alerted, and the loop keeps going.
        /// </summary>
        private void ThreadProc(object obj)
        {
            while (true)
            {
                try
                {
                    List<BackupTarget> nextBackup = null;

                    lock (mSyncLock)
                    {
                        if (mbIsFinished)
                            break;

                        if (mQueue.Count > 0)
                            nextBackup = mQueue.Dequeue();
                    }

                    ProcessBackups(nextBackup);

                    lock (mSyncLock)
                    {
                        if (mbIsFinished)
                            break;

                        if (Monitor.Wait(mSyncLock, (int)TimeSpan.FromSeconds(1).TotalMilliseconds))
                        {
                            mLog.Info("BackupQueue thread finishing");
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error processing the backup queue: {0}",
                        ex.Message);
                    mLog.DebugFormat(
                        "Stacktrace: {0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);
                    mBackupAlertTopic.Error(
                        "Error processing the backup queue: {0}",
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// Parallelism comes from server configuration unless that value is -1, in which case
        /// DegreeOfParallelism.Get derives it from the batch size and processor count.
        /// Parallel.ForEach blocks until every target has returned, which keeps the worker on one
        /// batch at a time.
        /// </summary>
        void ProcessBackups(List<BackupTarget> backupTargets)
        {
            if (backupTargets is null || backupTargets.Count == 0)
                return;

            var serverConf = ServerConf.Get();
            var configuredDegreeOfParallelism = serverConf.BackupDegreeOfParallelism();
            var degreeOfParallelism = configuredDegreeOfParallelism != -1
                ? configuredDegreeOfParallelism
                : DegreeOfParallelism.Get(backupTargets.Count, Environment.ProcessorCount);

            using (BackupApm.StartWorkloadScope(backupTargets.Count, degreeOfParallelism))
            {
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = degreeOfParallelism };
                Parallel.ForEach(backupTargets, parallelOptions, (backupTarget) =>
                {
                    using var scope = BackupApm.StartRepositoryBackupScope();
                    ProcessBackup(backupTarget, scope.Span);
                });
            }
        }

        /// <summary>
        /// The listener gets BackupFinishedOk when the source directory is missing or the copy
        /// succeeds. It gets BackupFailed when the progress holds an error or anything throws. Two
        /// early returns call neither method: a target with both OrgId and RepId.Id zero, and any
        /// target reached after Stop.
        /// </summary>
        void ProcessBackup(BackupTarget backupTarget, Datadog.Trace.Span telemetrySpan)
        {
            if (backupTarget.OrgId == 0
                && backupTarget.RepId.Id == 0)
            {
                mLog.Warn("Skipping backup with empty orgId & repId");
                return;
            }

            // Checked per target, so after Stop the remaining items of a running batch return at
            // once instead of starting new copies.
            lock (mSyncLock)
            {
                if (mbIsFinished)
                    return;
            }

            string backupTargetName = Codice.CM.Server.ReadOnly.BackupTargetIds.IsRepositoriesId(backupTarget.RepId)
                ? "repositories in org with ID " + backupTarget.OrgId
                : $"rep {backupTarget.RepId} in org with ID {backupTarget.OrgId}";

            try
            {
                DirectoryBackup backup = new DirectoryBackup();
                FsConf fsConf = FsConfParser.ParseFile(
                    ServerConf.Get().GetFsConfFilePath(),
                    DefaultJetStorageDirectoryPath.Get());

                StorageFilePaths storageFilePaths = new StorageFilePaths(
                    fsConf.BasePath, fsConf.BlobsPath, fsConf.Prefix, fsConf.Suffix);

                DirectoryBackup.IBackupStorage dirBackupStorage = BuildBackupStorage.Build(
                    fsConf,
                    backupTarget.OrgId,
                    backupTarget.RepId);

                string sourceDirToBackup = BackupPath.ForTarget(backupTarget, storageFilePaths);

                // A missing source directory counts as success, so DailyBackupRunner removes the
                // target from its schedule instead of retrying it.
                if (!Directory.Exists(sourceDirToBackup))
                {
                    mLog.InfoFormat(
                        "Backup for {0} skipped, as directory {1} does not exist.",
                        backupTargetName, sourceDirToBackup);
                    mFinishListener.BackupFinishedOk(backupTarget);
                    return;
                }

                // Leave runs in finally, so the org and repository leave backup mode even if the
                // copy throws. GetResult blocks this Parallel.ForEach thread until the copy ends.
                BackupMode.Enter(backupTarget.OrgId, backupTarget.RepId, mBackupModeDataProvider, mGetRunningInstances);
                try
                {
                    backup.BackupDirectoryAsync(Codice.CM.Server.SystemDateTime.GetDateTime(),
                        sourceDirToBackup,
                        dirBackupStorage,
                        mCancellationTokenSource.Token).GetAwaiter().GetResult();
                }
                finally
                {
                    BackupMode.Leave(backupTarget.OrgId, backupTarget.RepId);
                }

                DirectoryBackup.Progress backupProgress = backup.GetProgress();
                BackupApm.FillTelemetryContext(telemetrySpan, backupTarget, backupProgress);

                // Errors collected in the progress rather than thrown end here. The span is
                // marked, a warning is raised, and BackupFailed is called before returning, so no
                // old copies are deleted.
                if (backupProgress.Error != null)
                {
                    telemetrySpan.Error = true;
                    telemetrySpan.SetException(backupProgress.Error);

                    mLog.ErrorFormat(
                        "The backup for {0} failed: {1}",
                        backupTargetName, backupProgress.Error.Message);
                    mBackupAlertTopic.Warning(
                        "The backup for {0} failed due to a {1} and will be retried: {2}",
                        backupTargetName, backupProgress.Error.GetType(), backupProgress.Error.Message);
                    mFinishListener.BackupFailed(backupTarget);
                    return;
                }

                // Only perform cleanup if files were uploaded (no need to run cleanup in steady state)
                if (backupProgress.UploadedBytes > 0)
                {
                    // Uses the same cancellation token as the copy, so Stop can interrupt cleanup
                    // too.
                    DirectoryBackup.DeleteOldCopiesAsync(
                        mMaxBackupsToKeep,
                        dirBackupStorage,
                        mCancellationTokenSource.Token).GetAwaiter().GetResult();
                }

                mFinishListener.BackupFinishedOk(backupTarget);
            }
            catch (Exception ex)
            {
                // Any exception from configuration, storage, backup mode, copy or cleanup reports
                // the target as failed and raises an error alert.
                mFinishListener.BackupFailed(backupTarget);

                telemetrySpan.Error = true;
                telemetrySpan.SetException(ex);

                mLog.ErrorFormat(
                    "Error processing backup for {0}: {1}",
                    backupTargetName, ex.Message);
                mLog.DebugFormat(
                    "Stacktrace: {0}{1}",
                    Environment.NewLine,
                    ex.StackTrace);
                mBackupAlertTopic.Error(
                    "There was an error processing backup for {0}: {1}",
                    backupTargetName, ex.Message);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("BackupQueue");
        static readonly Codice.CM.Server.ReadOnly.BackupMode.IGetActiveCalls mBackupModeDataProvider = new Codice.CM.Server.ReadOnly.GetActiveCalls();
        static readonly Codice.CM.Server.WaitForSingleRunningInstance.IGetRunningInstances mGetRunningInstances = new Codice.CM.Server.GetRunningInstances();

        readonly Thread mThread;
        /// <summary>
        /// Guards mQueue and mbIsFinished and is the monitor that Stop pulses.
        /// </summary>
        readonly object mSyncLock = new object();
        readonly CancellationTokenSource mCancellationTokenSource = new CancellationTokenSource();
        readonly Queue<List<BackupTarget>> mQueue = new Queue<List<BackupTarget>>();
        readonly int mMaxBackupsToKeep;
        readonly IBackupFinishedListener mFinishListener;
        readonly IActiveAlertTopic mBackupAlertTopic;

        /// <summary>
        /// Set only by Stop, under mSyncLock, and never reset.
        /// </summary>
        bool mbIsFinished;
    }
}
