/*
 * Switches single organizations into and out of read-only mode, keeping each organization's state
 * in a status file under the share folder. Enable first marks the organization as enabling while
 * holding the switch lock. It then releases that lock and waits for write calls, explicit
 * transactions and other instances to finish, and finally rewrites the file as enabled. Any
 * failure deletes the file again. Two locks are involved: the switch lock orders whole transitions
 * per organization, and the nested status-info class takes its own per-organization lock around
 * each file read or write. Status queries also raise throttled alerts when read-only mode has
 * lasted long or the process that started it is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using PlasticPipe.Server;

namespace Codice.CM.Server.ReadOnly
{
    public class OrganizationReadOnlyMode
    {
        public interface IGetActiveCalls
        {
            List<PlasticMethodCall> GetRunningMethodCalls(uint orgId);
            List<Guid> GetRunningExplicitTransactions(uint orgId);
        }

        /// <summary>
        /// Returns null until Initialize has been called; callers such as
        /// SetOrganizationReadonlyMode treat null as the feature not being configured.
        /// </summary>
        public static OrganizationReadOnlyMode GetIfConfigured()
        {
            return mInstance;
        }

        /// <summary>
        /// Each call builds a fresh instance and replaces the previous one, including its locks and
        /// its alert history.
        /// </summary>
        public static void Initialize(IActiveAlertTopic organizationReadonlyTopic)
        {
            mInstance = new OrganizationReadOnlyMode(organizationReadonlyTopic);
        }

        OrganizationReadOnlyMode(IActiveAlertTopic organizationReadonlyAlertTopic)
        {
            ShareFolder shareFolder = ShareFolder.Get();

            // Multi-instance servers get a lock rooted in the share folder so that transitions are
            // ordered across instances; otherwise the single-instance variant is used.
            mSwitchModeLock = ServerConf.Get().IsMultiInstanceServer() ?
                LockPerOrganization.BuildForMultiInstance(
                "organization_readonly_switch_mode", shareFolder) :
                LockPerOrganization.BuildForSingleInstance();

            // Alerts start once an organization has been read-only for one hour and repeat at most
            // every 30 minutes after that.
            mOrganizationStatusInfo = new OrganizationReadonlyStatusInfo(
                shareFolder, TimeSpan.FromHours(1), TimeSpan.FromMinutes(30),
                organizationReadonlyAlertTopic);
        }

        public void Enable(
            uint orgId,
            ReadonlyReason reason,
            IGetActiveCalls getActiveCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            // The tick count is kept only to log the elapsed milliseconds at the end.
            int tickCountBefore = Environment.TickCount;
            mLog.DebugFormat("Enabling read-only mode for '{0}'", orgId);

            bool bIsEnabling;
            try
            {
                // Only one concurrent caller per organization can get true here, because the check
                // and the write of the enabling marker happen under the switch lock.
                bIsEnabling = TrySetEnabling(orgId, reason);
            }
            catch (Exception e)
            {
                // A failure while marking removes the status file, so the organization is not left
                // half-switched.
                DisableReadonlyModeAfterException(orgId, e);
                throw;
            }

            // This throw sits outside any try, so an existing enabling or enabled state is left
            // untouched. The message says enabled even when the other call is still in the
            // enabling stage.
            if (!bIsEnabling)
                throw new Exception(
                    string.Format("Read-only mode is already enabled for org '{0}' (reason: {1})",
                    orgId, reason));

            try
            {
                // This runs without the switch lock, so Disable for the same organization can run
                // during the long waits. If it does, TryEnable finds no file at the end and does
                // not enable.
                TryEnable(orgId, reason, getActiveCalls, getRunningInstances);
            }
            catch (Exception e)
            {
                DisableReadonlyModeAfterException(orgId, e);
                throw;
            }

            mLog.DebugFormat(
                "Read-only mode enabled for org '{0}' in {1} ms.",
                orgId, Environment.TickCount - tickCountBefore);
        }

        /// <summary>
        /// Does nothing when the organization is not read-only. It throws when the stored reason
        /// differs, so a mode entered for one reason cannot be lifted by passing another. Because
        /// IsReadonlyModeEnabled also reports the enabling stage, this can cancel an Enable that is
        /// still waiting.
        /// </summary>
        public void Disable(uint orgId, ReadonlyReason reason)
        {
            mSwitchModeLock.Acquire(orgId);

            try
            {
                ReadonlyReason storedReason;
                if (!mOrganizationStatusInfo.IsReadonlyModeEnabled(orgId, out storedReason))
                    return;

                if (storedReason != reason)
                    throw new Exception(
                        string.Format("Cannot disable read-only mode for org '{0}' because is was set for '{1}' instead of '{2}'",
                        orgId, storedReason, reason));

                mOrganizationStatusInfo.SetReadonlyModeDisabled(orgId);
                mLog.DebugFormat("Read-only mode disabled for org '{0}'", orgId);
            }
            finally
            {
                mSwitchModeLock.Release(orgId);
            }
        }

        public bool IsReadonlyModeEnabled(uint orgId, out ReadonlyReason reason)
        {
            return mOrganizationStatusInfo.IsReadonlyModeEnabled(orgId, out reason);
        }

        /// <summary>
        /// Unlike IsReadonlyModeEnabled, this is true only after the final enabled state has been
        /// written, not during the enabling stage.
        /// </summary>
        public bool IsReadonlyModeFullyEnabled(uint orgId, out ReadonlyReason reason)
        {
            return mOrganizationStatusInfo.IsReadonlyModeFullyEnabled(orgId, out reason);
        }

        /// <summary>
        /// Waits in three bounded stages: five minutes for write calls, then two for explicit
        /// transactions, then two for other running instances, so the worst case is about nine
        /// minutes. Any timeout throws, and Enable's catch then deletes the status file.
        /// </summary>
        void TryEnable(
            uint orgId,
            ReadonlyReason reason,
            IGetActiveCalls getActiveCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            //Wait for WriteMethods to end
            if (!WaitForWriteMethodsToEnd.TryWait(
                TimeSpan.FromMinutes(5),
                delegate { return getActiveCalls.GetRunningMethodCalls(orgId); }))
                throw new Exception(
                    string.Format("Timeout of 5 minutes expired waiting for write methods to end when enabling read-only mode for org '{0}'", orgId));

            if (!WaitForExplictTransactionsEnd.TryWait(
                TimeSpan.FromMinutes(2),
                delegate { return getActiveCalls.GetRunningExplicitTransactions(orgId); }))
                throw new Exception(
                    string.Format("Timeout of 2 minutes expired waiting for explicit transactions to end when enabling read-only mode for org '{0}'", orgId));

            // With CancellationToken.None, only the two-minute timeout can end this wait early.
            if (!WaitForSingleRunningInstance.TryWait(
                TimeSpan.FromMinutes(2),
                getRunningInstances,
                CancellationToken.None))
                throw new Exception(
                    string.Format("Timeout of 2 minutes expired waiting for other instances to finish when enabling read-only mode for org '{0}'", orgId));

            // The file is checked again under the switch lock. If Disable or a failure removed it
            // during the waits, the method returns without recreating it.
            mSwitchModeLock.Acquire(orgId);

            try
            {
                ReadonlyReason storedReason;
                if (!mOrganizationStatusInfo.IsReadonlyModeEnabled(orgId, out storedReason))
                    return;

                mOrganizationStatusInfo.SetReadonlyModeEnabled(orgId, reason);
            }
            finally
            {
                mSwitchModeLock.Release(orgId);
            }
        }

        /// <summary>
        /// Returns false when any read-only state (enabling or enabled) already exists; otherwise
        /// it writes the enabling marker.
        /// </summary>
        bool TrySetEnabling(uint orgId, ReadonlyReason reason)
        {
            mSwitchModeLock.Acquire(orgId);

            try
            {
                ReadonlyReason storedReason;
                if (mOrganizationStatusInfo.IsReadonlyModeEnabled(orgId, out storedReason))
                    return false;

                mOrganizationStatusInfo.SetEnablingReadonlyMode(orgId, reason);
                return true;
            }
            finally
            {
                mSwitchModeLock.Release(orgId);
            }
        }

        /// <summary>
        /// Logs the error and deletes the status file, returning the organization to writable mode.
        /// </summary>
        void DisableReadonlyModeAfterException(uint orgId, Exception e)
        {
            mLog.ErrorFormat(
                "Error entering read-only mode for org '{0}'. Error: {1}{2}{3}",
                orgId, e.Message, Environment.NewLine, e.StackTrace);

            mOrganizationStatusInfo.SetReadonlyModeDisabled(orgId);
        }

        /// <summary>
        /// Orders whole enable and disable transitions per organization. The inner status-info
        /// class uses its own separate lock for single file accesses.
        /// </summary>
        readonly ILockPerOrganization mSwitchModeLock;
        readonly OrganizationReadonlyStatusInfo mOrganizationStatusInfo;

        static OrganizationReadOnlyMode mInstance;
        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("OrganizationReadonlyMode");

        /// <summary>
        /// Keeps one status file per organization. A readable file means read-only mode in either
        /// the enabling or the enabled stage, and a missing file means disabled. It also tracks
        /// when the last alert was sent for each organization.
        /// </summary>
        class OrganizationReadonlyStatusInfo
        {
            internal OrganizationReadonlyStatusInfo(
                ShareFolder shareFolder, TimeSpan minTimeToEmitAlert,
                TimeSpan minTimeToReemitAlert,
                IActiveAlertTopic organizationReadonlyAlertTopic)
            {
                mShareFolder = shareFolder;
                mMinTimeToEmitAlert = minTimeToEmitAlert;
                mMinTimeToReemitAlert = minTimeToReemitAlert;
                mOrganizationReadonlyAlertTopic = organizationReadonlyAlertTopic;

                mOrganizationLock = ServerConf.Get().IsMultiInstanceServer() ?
                    LockPerOrganization.BuildForMultiInstance(
                        "organization_readonly_lock", shareFolder) :
                    LockPerOrganization.BuildForSingleInstance();

                // Its id is stamped into every written status file and is compared later to tell
                // whether the owning process is still alive.
                mCurrentProcess = Process.GetCurrentProcess();
            }

            /// <summary>
            /// Returns the stored description, or the disabled text when the file is missing, has
            /// an empty first line, or holds no description.
            /// </summary>
            internal string GetStatus(uint orgId)
            {
                string readonlyStatusFile = GetStatusFilePath(orgId);

                mOrganizationLock.Acquire(orgId);

                try
                {
                    ReadonlyStatus readonlyStatus = ReadonlyStatus.File.Read(readonlyStatusFile);
                    if (readonlyStatus == null)
                        return DISABLED_READONLY_STATUS;

                    return readonlyStatus.Description ?? DISABLED_READONLY_STATUS;
                }
                finally
                {
                    mOrganizationLock.Release(orgId);
                }
            }

            /// <summary>
            /// Reports both the enabling and the enabled stage as read-only. When the owning
            /// process is gone it still returns true; only the alert text changes, so the
            /// organization stays read-only until the file is removed.
            /// </summary>
            internal bool IsReadonlyModeEnabled(uint orgId, out ReadonlyReason reason)
            {
                string readonlyStatusFile = GetStatusFilePath(orgId);

                mOrganizationLock.Acquire(orgId);

                try
                {
                    ReadonlyStatus readonlyStatus = ReadonlyStatus.File.Read(readonlyStatusFile);

                    if (readonlyStatus == null)
                    {
                        // Read returns null for a missing file and for one whose first line is
                        // empty; the latter is deleted so it is not read again.
                        if (File.Exists(readonlyStatusFile))
                            File.Delete(readonlyStatusFile);

                        reason = ReadonlyReason.None;
                        return false;
                    }

                    reason = readonlyStatus.Reason;
                    DateTime utcDate = DateTime.UtcNow;

                    if (!ServerProcessId.BelongsToCurrentOrLivingServerProcess(
                        readonlyStatus.ProcessId, mCurrentProcess))
                    {
                        EmitAlertIfNeeded(orgId, readonlyStatus.SinceUtc, utcDate, readonlyStatus.Reason,
                            string.Format(
                                @"Organization '{0}' has been in read-only mode for {1:d\.hh\:mm\:ss} and the instance that began the read-only mode is no longer alive!",
                                orgId, utcDate - readonlyStatus.SinceUtc)
                        );

                        return true;
                    }

                    EmitAlertIfNeeded(orgId, readonlyStatus.SinceUtc, utcDate, readonlyStatus.Reason,
                        string.Format(
                            @"Organization '{0}' has been in read-only mode for {1:d\.hh\:mm\:ss}!",
                            orgId, utcDate - readonlyStatus.SinceUtc)
                    );

                    return true;
                }
                finally
                {
                    mOrganizationLock.Release(orgId);
                }
            }

            /// <summary>
            /// Returns true only for the enabled description. An enabling stage whose owner is
            /// alive yields false, while one whose owner is dead is treated as abandoned: a warning
            /// is raised and the file is deleted.
            /// </summary>
            internal bool IsReadonlyModeFullyEnabled(uint orgId, out ReadonlyReason reason)
            {
                string readonlyStatusFile = GetStatusFilePath(orgId);

                mOrganizationLock.Acquire(orgId);

                try
                {
                    ReadonlyStatus readonlyStatus = ReadonlyStatus.File.Read(readonlyStatusFile);

                    if (readonlyStatus == null)
                    {
                        if (File.Exists(readonlyStatusFile))
                            File.Delete(readonlyStatusFile);

                        reason = ReadonlyReason.None;
                        return false;
                    }

                    reason = readonlyStatus.Reason;

                    // This comparison must match the exact text written by SetReadonlyModeEnabled;
                    // any other description counts as still enabling.
                    if (readonlyStatus.Description != ENABLED_READONLY_STATUS)
                    {
                        if (ServerProcessId.BelongsToCurrentOrLivingServerProcess(
                            readonlyStatus.ProcessId, mCurrentProcess))
                            return false;

                        WarnAbandonedReadonlyMode(orgId);
                        File.Delete(readonlyStatusFile);
                        return false;
                    }

                    DateTime utcDate = DateTime.UtcNow;

                    if (!ServerProcessId.BelongsToCurrentOrLivingServerProcess(
                        readonlyStatus.ProcessId, mCurrentProcess))
                    {
                        EmitAlertIfNeeded(orgId, readonlyStatus.SinceUtc, utcDate, readonlyStatus.Reason,
                            string.Format(
                                @"Organization '{0}' has been in read-only mode for {1:d\.hh\:mm\:ss} and the instance that began the read-only mode is no longer alive!",
                                orgId, utcDate - readonlyStatus.SinceUtc)
                        );

                        return true;
                    }

                    EmitAlertIfNeeded(orgId, readonlyStatus.SinceUtc, utcDate, readonlyStatus.Reason,
                        string.Format(
                            @"Organization '{0}' has been in read-only mode for {1:d\.hh\:mm\:ss}!",
                            orgId, utcDate - readonlyStatus.SinceUtc)
                    );

                    return true;
                }
                finally
                {
                    mOrganizationLock.Release(orgId);
                }
            }

            /// <summary>
            /// Records the current UTC time, the enabling description, this process id and the
            /// reason. SetReadonlyModeEnabled later overwrites the time, so alert durations count
            /// from when enabling finished, not from when it started.
            /// </summary>
            internal void SetEnablingReadonlyMode(uint orgId, ReadonlyReason reason)
            {
                string readonlyStatusFile = GetStatusFilePath(orgId);

                mOrganizationLock.Acquire(orgId);

                try
                {
                    ReadonlyStatus.File.Write(DateTime.UtcNow, ENABLING_READONLY_STATUS,
                        mCurrentProcess.Id, reason, readonlyStatusFile);
                }
                finally
                {
                    mOrganizationLock.Release(orgId);
                }
            }

            internal void SetReadonlyModeEnabled(uint orgId, ReadonlyReason reason)
            {
                string readonlyStatusFile = GetStatusFilePath(orgId);

                mOrganizationLock.Acquire(orgId);

                try
                {
                    ReadonlyStatus.File.Write(DateTime.UtcNow, ENABLED_READONLY_STATUS,
                        mCurrentProcess.Id, reason, readonlyStatusFile);
                }
                finally
                {
                    mOrganizationLock.Release(orgId);
                }
            }

            /// <summary>
            /// Deleting the file is the only way a disabled state is stored; the disabled text
            /// itself is never written.
            /// </summary>
            internal void SetReadonlyModeDisabled(uint orgId)
            {
                string readonlyStatusFile = GetStatusFilePath(orgId);

                mOrganizationLock.Acquire(orgId);

                try
                {
                    if (File.Exists(readonlyStatusFile))
                        File.Delete(readonlyStatusFile);
                }
                finally
                {
                    mOrganizationLock.Release(orgId);
                }
            }

            string GetStatusFilePath(uint orgId)
            {
                return mShareFolder.GetDataPathForOrganization(orgId, STATUS_FILE_NAME);
            }

            void WarnAbandonedReadonlyMode(uint orgId)
            {
                string message = string.Format(
                "The organization with ID '{0}' was found in the 'enabling read-only' stage, " +
                "but the node that started it is now dead. The flag was cleaned up.", orgId);

                mLog.Warn(message);
                mOrganizationReadonlyAlertTopic.Warning(message);
            }

            void EmitAlertIfNeeded(
                uint orgId, DateTime sinceUtc, DateTime utcNow,
                ReadonlyReason reason, string message)
            {
                if (!ShouldEmitAlert(orgId, sinceUtc, utcNow, reason))
                    return;

                mLog.Warn(message);
                mOrganizationReadonlyAlertTopic.Warning(message);
            }

            /// <summary>
            /// Example with the one-hour and thirty-minute settings: at 50 minutes nothing is sent
            /// and any record is dropped; at 1h05 there is no record, so one is stored and the
            /// alert is sent; at 1h20 only 15 minutes have passed, so nothing is sent; at 1h36 31
            /// minutes have passed, so it sends again. UgoQuotaExceeded never alerts.
            /// </summary>
            bool ShouldEmitAlert(
                uint orgId, DateTime sinceUtc, DateTime utcNow, ReadonlyReason reason)
            {
                if (reason == ReadonlyReason.UgoQuotaExceeded)
                    return false;
                // The dictionary is shared by all organizations, and the per-organization file
                // lock does not guard it, so a separate monitor is needed.
                lock (mAlertsLock)
                {
                    if (utcNow - sinceUtc < mMinTimeToEmitAlert)
                    {
                        // Dropping the record while the mode is still young means a later
                        // read-only period starts a fresh alert cycle.
                        mLastEmitedAlertsByOrganization.Remove(orgId);
                        return false;
                    }

                    DateTime latestAlertEmitted;
                    if (!mLastEmitedAlertsByOrganization.TryGetValue(orgId, out latestAlertEmitted))
                    {
                        mLastEmitedAlertsByOrganization[orgId] = utcNow;
                        return true;
                    }

                    if (utcNow - latestAlertEmitted < mMinTimeToReemitAlert)
                        return false;

                    mLastEmitedAlertsByOrganization[orgId] = utcNow;
                    return true;
                }
            }

            readonly ShareFolder mShareFolder;
            readonly ILockPerOrganization mOrganizationLock;
            readonly Process mCurrentProcess;

            readonly TimeSpan mMinTimeToEmitAlert;
            readonly TimeSpan mMinTimeToReemitAlert;
            readonly IActiveAlertTopic mOrganizationReadonlyAlertTopic;
            /// <summary>
            /// Maps each organization id to the UTC time of its last alert.
            /// </summary>
            readonly Dictionary<uint, DateTime> mLastEmitedAlertsByOrganization = new Dictionary<uint, DateTime>();
            readonly object mAlertsLock = new object();

            const string STATUS_FILE_NAME = "read-only_status";
            const string ENABLING_READONLY_STATUS = "Enabling read-only mode. Waiting for writing operations to finish.";
            const string ENABLED_READONLY_STATUS = "enabled";
            const string DISABLED_READONLY_STATUS = "disabled";
        }
    }
}
