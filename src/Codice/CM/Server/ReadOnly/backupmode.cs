/*
 * Puts a target identified by organization and repository id into backup mode and tracks that
 * state, either in memory or, on a multi-instance server, in a status file under the share folder.
 * Enter first marks the target as entering under a per-organization switch lock. It then waits in
 * turn for running write method calls, explicit transactions and other running instances, and only
 * then marks the target active; a failure at any step clears the mark and rethrows. Leave, status
 * queries and waiters all go through one lazily built singleton whose status store is chosen once
 * from the server configuration. The file store keeps one "description;processId" line per target
 * and deletes files whose process fails the liveness check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server.ReadOnly
{
    /// <summary>
    /// Static entry points over a private singleton whose switch lock and status store are both
    /// fixed in the constructor.
    /// </summary>
    public class BackupMode
    {
        /// <summary>
        /// Enter hands these methods to the wait helpers as lambdas bound to its own orgId and
        /// repId, so they report the calls and transactions scoped to that one target.
        /// </summary>
        public interface IGetActiveCalls
        {
            List<PlasticMethodCall> GetRunningMethodCalls(
                uint orgId,
                RepId repId);

            List<Guid> GetRunningExplicitTransactions(
                uint orgId,
                RepId repId);
        }

        /// <summary>
        /// Throws if the target is already entering or active, or if any wait times out; on normal
        /// return the status is active.
        /// </summary>
        public static void Enter(
            uint orgId,
            RepId repId,
            IGetActiveCalls activeCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            // Used only to log the elapsed milliseconds once backup mode is on.
            int started = Environment.TickCount;

            string resourceNameForLog = GetResourceNameForLog(orgId, repId);

            mLog.DebugFormat("Enabling backup mode for {0}.", resourceNameForLog);

            bool setEntering;

            // If marking fails part way, for example while writing the status file, the cleanup
            // still removes whatever was recorded before the exception propagates.
            try
            {
                setEntering = TrySetEntering(orgId, repId);
            }
            catch (Exception e)
            {
                LeaveBackupModeAfterException(orgId, repId, e);
                throw;
            }

            // This path throws without calling LeaveBackupModeAfterException on purpose: the
            // existing entry belongs to another backup, and clearing it would end that backup.
            if (!setEntering)
                throw new Exception(
                    string.Format("Backup mode is already enabled for {0}", resourceNameForLog));

            // A timeout here clears the entering mark, so the target doesn't stay stuck in the
            // entering state.
            try
            {
                TryEnter(orgId, repId, activeCalls, getRunningInstances);
            }
            catch (Exception e)
            {
                LeaveBackupModeAfterException(orgId, repId, e);
                throw;
            }

            mLog.DebugFormat("Backup mode enabled for {0} in {1} ms.",
                resourceNameForLog, Environment.TickCount - started);
        }

        /// <summary>
        /// Each wait has its own budget, so Enter can block for roughly 5 + 2 + 2 = 9 minutes in
        /// the worst case. The first timeout throws and skips the remaining waits, and the status
        /// becomes active only after all three succeed.
        /// </summary>
        static void TryEnter(
            uint orgId,
            RepId repId,
            IGetActiveCalls activeCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            if (!WaitForWriteMethodsToEnd.TryWait(TimeSpan.FromMinutes(5),
                    () => activeCalls.GetRunningMethodCalls(orgId, repId)))
            {
                throw new TimeoutException(string.Format(
                   "Timeout of 5 minutes expired waiting for write methods to end ({0})",
                   GetResourceNameForLog(orgId, repId)));
            }

            if (!WaitForExplictTransactionsEnd.TryWait(TimeSpan.FromMinutes(2),
                    () => activeCalls.GetRunningExplicitTransactions(orgId, repId)))
            {
                throw new TimeoutException(string.Format(
                    "Timeout of 2 minutes expired waiting for explicit transactions to end ({0})",
                    GetResourceNameForLog(orgId, repId)));
            }

            // Passing CancellationToken.None means only success or the 2-minute timeout can end
            // this wait.
            if (!WaitForSingleRunningInstance.TryWait(
                    TimeSpan.FromMinutes(2), getRunningInstances, CancellationToken.None))
            {
                throw new TimeoutException(string.Format(
                    "Timeout of 2 minutes expired waiting for other instances to finish ({0}).",
                    GetResourceNameForLog(orgId, repId)));
            }

            // This is the only place the status becomes active; from here IsBackupModeFullyEnabled
            // returns true.
            Get().mStatus.SetBackupModeEnabled(orgId, repId);
        }

        /// <summary>
        /// The check and the set run under the same per-organization lock, so two concurrent Enter
        /// calls for one target can't both see it as disabled. IsBackupModeEnabled is true in both
        /// the entering and the active state, so a second Enter during the waits also gets false.
        /// </summary>
        static bool TrySetEntering(uint orgId, RepId repId)
        {
            Get().mSwitchModeLock.Acquire(orgId);

            try
            {
                if (Get().mStatus.IsBackupModeEnabled(orgId, repId))
                    return false;

                Get().mStatus.SetEnablingBackupMode(orgId, repId);
                return true;
            }
            finally
            {
                Get().mSwitchModeLock.Release(orgId);
            }
        }

        /// <summary>
        /// Removing the status also wakes threads blocked in the in-memory
        /// TryWaitForBackupToFinish.
        /// </summary>
        static void LeaveBackupModeAfterException(
            uint orgId,
            RepId repId,
            Exception e)
        {
            mLog.ErrorFormat(
                "Error entering backup mode for {0}. Error: {1}{2}{3}",
                GetResourceNameForLog(orgId, repId),
                e.Message, Environment.NewLine, e.StackTrace);

            Get().mStatus.SetBackupModeDisabled(orgId, repId);
        }

        /// <summary>
        /// Does nothing when the target is not enabled; in the file store that check also deletes a
        /// file left by a process that fails the liveness check. Leave does not take the switch
        /// lock.
        /// </summary>
        public static void Leave(uint orgId, RepId repId)
        {
            if (!Get().mStatus.IsBackupModeEnabled(orgId, repId))
                return;

            Get().mStatus.SetBackupModeDisabled(orgId, repId);

            mLog.DebugFormat("Readonly mode disabled for {0}", GetResourceNameForLog(orgId, repId));
        }

        /// <summary>
        /// Returns the stored description, which is the entering text while Enter waits, or
        /// "inactive" when nothing is recorded.
        /// </summary>
        public static string Status(uint orgId, RepId repId)
        {
            return Get().mStatus.GetStatus(orgId, repId);
        }

        public static bool IsBackupModeEnabled(uint orgId, RepId repId)
        {
            return Get().mStatus.IsBackupModeEnabled(orgId, repId);
        }

        /// <summary>
        /// Differs from IsBackupModeEnabled only while entering: there this returns false and the
        /// other true.
        /// </summary>
        public static bool IsBackupModeFullyEnabled(uint orgId, RepId repId)
        {
            return Get().mStatus.IsBackupModeFullyEnabled(orgId, repId);
        }

        /// <summary>
        /// Returns true once no status is recorded for the target, or false when timeoutMillis runs
        /// out first.
        /// </summary>
        public static bool TryWaitForBackupToFinish(uint orgId, RepId repId, int timeoutMillis)
        {
            return Get().mStatus.TryWaitForBackupToFinish(orgId, repId, timeoutMillis);
        }

        public static bool TryGetBackupInProgressForOrganization(uint orgId, out RepId repId)
        {
            return Get().mStatus.TryGetBackupInProgressForOrganization(orgId, out repId);
        }

        /// <summary>
        /// Replaces the singleton, discarding all in-memory backup state; the next Get sees the new
        /// instance.
        /// </summary>
        public static void ResetForTesting()
        {
            lock (mInstanceLock)
            {
                mInstance = new BackupMode();
            }
        }

        /// <summary>
        /// The store is picked once per instance, so a change in the multi-instance setting takes
        /// effect only on a new instance.
        /// </summary>
        BackupMode()
        {
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                mSwitchModeLock = LockPerOrganization.BuildForMultiInstance(
                    "backup_switch_mode",
                    ShareFolder.Get());
                mStatus = new MultiInstanceBackupStatusInfo(ShareFolder.Get());
            }
            else
            {
                mSwitchModeLock = LockPerOrganization.BuildForSingleInstance();
                mStatus = new StandardBackupStatusInfo();
            }
        }

        /// <summary>
        /// Lazy creation under mInstanceLock, so concurrent first callers share one instance.
        /// </summary>
        static BackupMode Get()
        {
            lock (mInstanceLock)
            {
                if (mInstance == null)
                    mInstance = new BackupMode();

                return mInstance;
            }
        }

        static string GetResourceNameForLog(uint orgId, RepId repId)
        {
            if (BackupTargetIds.IsRepositoriesId(repId))
                return "repositories@org_" + orgId;

            return string.Format("rep_{0}@org_{1}", repId, orgId);
        }

        interface IBackupStatusInfo
        {
            bool IsBackupModeEnabled(uint orgId, RepId repId);
            bool IsBackupModeFullyEnabled(uint orgId, RepId repId);
            bool TryWaitForBackupToFinish(uint orgId, RepId repId, int timeoutMillis);
            string GetStatus(uint orgId, RepId repId);
            void SetEnablingBackupMode(uint orgId, RepId repId);
            void SetBackupModeEnabled(uint orgId, RepId repId);
            void SetBackupModeDisabled(uint orgId, RepId repId);
            bool TryGetBackupInProgressForOrganization(uint orgId, out RepId repId);
        }

        /// <summary>
        /// In-memory store: a key present in mCurrentBackups means entering or active, its value is
        /// the description, and no key means inactive. mSyncLock doubles as the monitor that
        /// waiters block on.
        /// </summary>
        class StandardBackupStatusInfo : IBackupStatusInfo
        {
            bool IBackupStatusInfo.IsBackupModeEnabled(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    return mCurrentBackups.ContainsKey(cacheKey);
                }
            }

            bool IBackupStatusInfo.IsBackupModeFullyEnabled(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    string status;

                    if (!mCurrentBackups.TryGetValue(cacheKey, out status))
                        return false;

                    return status == ACTIVE_BACKUP_STATUS;
                }
            }

            /// <summary>
            /// When the key is absent from the start, the loop is skipped and the method returns
            /// true even for a zero timeout.
            /// </summary>
            bool IBackupStatusInfo.TryWaitForBackupToFinish(uint orgId, RepId repId, int timeoutMillis)
            {
                OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);

                mLog.DebugFormat("Waiting for backup mode to end on rep_{0}@org_{1}", repId, orgId);

                int timeoutToUse = timeoutMillis;

                lock (mSyncLock)
                {
                    while (mCurrentBackups.ContainsKey(cacheKey))
                    {
                        // Reached with a backup still recorded once the budget is spent, including
                        // a zero or negative timeoutMillis.
                        if (timeoutToUse <= 0)
                        {
                            mLog.DebugFormat(
                                "Waited for backup mode to end on rep_{0}@org_{1} KO (timeout expired)",
                                repId, orgId);
                            return false;
                        }

                        int started = Environment.TickCount;

                        // Monitor.Wait releases mSyncLock while blocked and wakes on PulseAll from
                        // SetBackupModeDisabled. A false result means the time ran out, so the key
                        // is checked one last time.
                        if (!Monitor.Wait(mSyncLock, timeoutToUse))
                        {
                            bool backupModeFinished = !mCurrentBackups.ContainsKey(cacheKey);
                            mLog.DebugFormat(
                                "Waited for backup mode to end on rep_{0}@org_{1} {2}",
                                repId, orgId,
                                backupModeFinished ? "OK" : "KO (timeout expired)");
                            return backupModeFinished;
                        }

                        // PulseAll fires on removal of any key, not only this one, so a wakeup
                        // doesn't by itself mean this backup ended.
                        if (!mCurrentBackups.ContainsKey(cacheKey))
                        {
                            mLog.DebugFormat(
                                "Waited for backup mode to end on rep_{0}@org_{1} OK", repId, orgId);
                            return true;
                        }

                        // For example, with 3000 ms left and a wakeup after 1200 ms for another
                        // key, the next wait gets 1800 ms.
                        timeoutToUse -= Environment.TickCount - started;
                    }
                }

                mLog.DebugFormat(
                        "Waited for backup mode to end on rep_{0}@org_{1} OK", repId, orgId);
                return true;
            }

            string IBackupStatusInfo.GetStatus(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    string status;

                    if (!mCurrentBackups.TryGetValue(cacheKey, out status))
                        return INACTIVE_BACKUP_STATUS;

                    return status;
                }
            }

            void IBackupStatusInfo.SetEnablingBackupMode(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    // Overwrites without checking; Enter already made the enabled check under the
                    // switch lock.
                    mCurrentBackups[cacheKey] = ENTERING_BACKUP_STATUS;
                }
            }

            void IBackupStatusInfo.SetBackupModeEnabled(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    mCurrentBackups[cacheKey] = ACTIVE_BACKUP_STATUS;
                }
            }

            void IBackupStatusInfo.SetBackupModeDisabled(uint orgId, RepId repId)
            {
                OrgIdAndRepIdCacheKey cacheKey = new OrgIdAndRepIdCacheKey(orgId, repId);
                lock (mSyncLock)
                {
                    // Removing an absent key is harmless, and PulseAll wakes every waiter so each
                    // can recheck its own key.
                    mCurrentBackups.Remove(cacheKey);
                    Monitor.PulseAll(mSyncLock);
                }
            }

            bool IBackupStatusInfo.TryGetBackupInProgressForOrganization(uint orgId, out RepId repId)
            {
                lock (mSyncLock)
                {
                    // Entering targets count too; with several matches, the first one the
                    // dictionary enumeration yields is returned.
                    foreach (OrgIdAndRepIdCacheKey cacheKey in mCurrentBackups.Keys)
                    {
                        if (cacheKey.mOrgId == orgId)
                        {
                            repId = cacheKey.mRepId;
                            return true;
                        }
                    }

                    repId = RepId.Invalid;
                    return false;
                }
            }

            Dictionary<OrgIdAndRepIdCacheKey, string> mCurrentBackups =
                new Dictionary<OrgIdAndRepIdCacheKey, string>(
                    new OrgIdAndRepIdCacheKeyEqualityComparer());

            object mSyncLock = new object();
        }

        /// <summary>
        /// File-backed store: one status file per target under the share folder, guarded by a
        /// per-organization lock built on that folder. A file counts only while its recorded
        /// process passes ServerProcessId's check.
        /// </summary>
        class MultiInstanceBackupStatusInfo : IBackupStatusInfo
        {
            internal MultiInstanceBackupStatusInfo(ShareFolder shareFolder)
            {
                mShareFolder = shareFolder;
                mSyncLock = LockPerOrganization.BuildForMultiInstance(
                    "backup_lock",
                    shareFolder);
                // Its Id is written into every status file and compared against during liveness
                // checks.
                mCurrentProcess = Process.GetCurrentProcess();
            }

            string IBackupStatusInfo.GetStatus(uint orgId, RepId repId)
            {
                string filePath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);

                try
                {
                    BackupStatus currentStatus = BackupStatus.File.Read(filePath);

                    string status = currentStatus != null ?
                        currentStatus.Description : null;

                    // No file or an empty first line reads as "inactive"; no liveness check is
                    // made here, so a leftover file's description is still reported.
                    return status ?? INACTIVE_BACKUP_STATUS;
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            bool IBackupStatusInfo.IsBackupModeEnabled(uint orgId, RepId repId)
            {
                string filePath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);

                try
                {
                    BackupStatus backupStatus = BackupStatus.File.Read(filePath);

                    // The file exists but its first line is empty, so it is removed and treated as
                    // no backup.
                    if (backupStatus == null)
                    {
                        if (File.Exists(filePath))
                            File.Delete(filePath);

                        return false;
                    }

                    if (ServerProcessId.BelongsToCurrentOrLivingServerProcess(backupStatus.ProcessId, mCurrentProcess))
                        return true;

                    // The recorded process failed the check, so the leftover file is deleted and
                    // the target counts as not in backup mode.
                    File.Delete(filePath);
                    return false;
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            bool IBackupStatusInfo.IsBackupModeFullyEnabled(uint orgId, RepId repId)
            {
                string filePath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);

                try
                {
                    BackupStatus backupStatus = BackupStatus.File.Read(filePath);

                    if (backupStatus == null)
                    {
                        if (File.Exists(filePath))
                            File.Delete(filePath);

                        return false;
                    }

                    // A live entering file gives false here but true from IsBackupModeEnabled.
                    if (ServerProcessId.BelongsToCurrentOrLivingServerProcess(backupStatus.ProcessId, mCurrentProcess))
                        return backupStatus.Description == ACTIVE_BACKUP_STATUS;

                    File.Delete(filePath);
                    return false;
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            /// <summary>
            /// Polls the file about once per second instead of being signalled, since other
            /// instances can't pulse this process's monitors.
            /// </summary>
            bool IBackupStatusInfo.TryWaitForBackupToFinish(
                uint orgId, RepId repId, int timeoutMillis)
            {
                mLog.DebugFormat("Waiting for backup mode to end on rep_{0}@org_{1}", repId, orgId);

                int timeoutToUse = timeoutMillis;
                string filePath = GetStatusFilePath(orgId, repId);

                // With a zero or negative timeoutMillis the loop never runs and the method returns
                // false without reading the file.
                while (timeoutToUse > 0)
                {
                    int started = Environment.TickCount;

                    mSyncLock.Acquire(orgId);

                    try
                    {
                        BackupStatus currentStatus = BackupStatus.File.Read(filePath);

                        if (currentStatus == null)
                        {
                            mLog.DebugFormat("Waited for backup mode to end on rep_{0}@org_{1} OK", repId, orgId);
                            return true;
                        }

                        // A file from a process failing the liveness check counts as finished but
                        // is left in place here; the IsBackupModeEnabled checks delete such files.
                        if (!ServerProcessId.BelongsToCurrentOrLivingServerProcess(currentStatus.ProcessId, mCurrentProcess))
                        {
                            mLog.DebugFormat("Waited for backup mode to end on rep_{0}@org_{1} OK", repId, orgId);
                            return true;
                        }
                    }
                    finally
                    {
                        mSyncLock.Release(orgId);
                    }

                    // Sleeping outside the lock lets other threads and instances update or delete
                    // the file meanwhile.
                    Thread.Sleep(1000);

                    // The sleep is counted too: with 2500 ms the file is checked about three
                    // times, at roughly 2500, 1500 and 500 ms remaining.
                    timeoutToUse -= Environment.TickCount - started;
                }

                mLog.DebugFormat("Waited for backup mode to end on rep_{0}@org_{1} KO (timeout expired)", repId, orgId);
                return false;
            }

            void IBackupStatusInfo.SetEnablingBackupMode(uint orgId, RepId repId)
            {
                string filePath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    // BackupStatus.File.Write recreates the file, so the active write later
                    // replaces this entering line instead of adding to it.
                    BackupStatus.File.Write(
                        DateTime.UtcNow, ENTERING_BACKUP_STATUS, mCurrentProcess.Id, filePath);
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            void IBackupStatusInfo.SetBackupModeEnabled(uint orgId, RepId repId)
            {
                string filePath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    BackupStatus.File.Write(
                        DateTime.UtcNow, ACTIVE_BACKUP_STATUS, mCurrentProcess.Id, filePath);
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            void IBackupStatusInfo.SetBackupModeDisabled(uint orgId, RepId repId)
            {
                string filePath = GetStatusFilePath(orgId, repId);

                mSyncLock.Acquire(orgId);
                try
                {
                    if (!File.Exists(filePath))
                        return;

                    File.Delete(filePath);
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            bool IBackupStatusInfo.TryGetBackupInProgressForOrganization(uint orgId, out RepId repId)
            {
                mSyncLock.Acquire(orgId);
                try
                {
                    // Looks under the organization's data path for a repository that has a status
                    // file, whatever its state or process.
                    return mShareFolder.TryGetFirstRepIdInDataPath(orgId, STATUS_FILE_NAME, out repId);
                }
                finally
                {
                    mSyncLock.Release(orgId);
                }
            }

            private string GetStatusFilePath(uint orgId, RepId repId)
            {
                return mShareFolder.GetDataPathForRepObject(orgId, repId, STATUS_FILE_NAME);
            }

            private readonly ILockPerOrganization mSyncLock;
            private readonly ShareFolder mShareFolder;
            private readonly Process mCurrentProcess;
            /// <summary>
            /// Shared by GetStatusFilePath and the organization scan, so both must see the same
            /// name.
            /// </summary>
            private const string STATUS_FILE_NAME = "backup_status";
        }

        static BackupMode mInstance;

        readonly ILockPerOrganization mSwitchModeLock;
        readonly IBackupStatusInfo mStatus;

        /// <summary>
        /// Also what Status reports while Enter is still waiting.
        /// </summary>
        const string ENTERING_BACKUP_STATUS = "Entering backup mode. Waiting for write operations to finish";
        const string ACTIVE_BACKUP_STATUS = "active";
        const string INACTIVE_BACKUP_STATUS = "inactive";

        static object mInstanceLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("BackupMode");
    }

    /// <summary>
    /// Parsed form of a status file line: a description plus the id of the process that wrote it.
    /// </summary>
    class BackupStatus
    {
        public readonly string Description;
        /// <summary>
        /// -1 when the line held only a description.
        /// </summary>
        public readonly int ProcessId;

        BackupStatus(string description, int processId)
        {
            Description = description;
            ProcessId = processId;
        }

        internal static class File
        {
            public static void Write(
                DateTime utcDate,
                string currentStatus, int currentProcessId, string path)
            {
                // System.IO.File.Create truncates any existing file, so each write leaves exactly
                // one line.
                using (System.IO.FileStream fileStream = System.IO.File.Create(path))
                using (StreamWriter writer = new StreamWriter(fileStream))
                {
                    writer.WriteLine(ToString(currentStatus, currentProcessId));
                }
            }

            public static BackupStatus Read(string path)
            {
                if (!System.IO.File.Exists(path))
                    return null;

                using (System.IO.FileStream fileStream = System.IO.File.OpenRead(path))
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    // Only the first line is read; an empty file gives a null line and so a null
                    // result.
                    return FromString(reader.ReadLine());
                }
            }

            static string ToString(string currentStatus, int currentProcessId)
            {
                // For example, "active" and process 4120 give "active;4120".
                return currentStatus + ";" + currentProcessId;
            }

            /// <summary>
            /// RemoveEmptyEntries drops blank fields, so "active;;4120" still splits into two
            /// elements.
            /// </summary>
            static BackupStatus FromString(string line)
            {
                if (string.IsNullOrEmpty(line))
                    return null;

                string[] elements = line.Split(
                    new char[] { ';' },
                    StringSplitOptions.RemoveEmptyEntries);

                // One field is a description alone, three fields use the second and third, and
                // every other count takes the first two; int.Parse throws if the chosen id field
                // is not a number.
                switch (elements.Length)
                {
                    case 1:
                        return new BackupStatus(elements[0], -1);
                    case 3:
                        return new BackupStatus(elements[1], int.Parse(elements[2]));
                    default:
                        return new BackupStatus(elements[0], int.Parse(elements[1]));
                }
            }
        }
    }
}
