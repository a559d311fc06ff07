/*
 * Puts the whole server, rather than one organization, into or out of read-only mode. The static
 * constructor chooses once between an in-memory flag with a memory lock and, on multi-instance
 * servers, a status file with file-based locks in the share folder. Enter holds the switch lock
 * throughout: it marks the state as entering, waits without a time limit for write calls, explicit
 * transactions and other instances, then marks it active. Leave clears the state under the same
 * lock, while Status and IsReadonlyModeEnabled read it without taking that lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using PlasticPipe.Server;
using Codice.Utils;

namespace Codice.CM.Server.ReadOnly
{
    public static class ServerReadOnlyMode
    {
        public interface IGetActiveCalls
        {
            List<PlasticMethodCall> GetRunningMethodCalls();
            List<Guid> GetRunningExplicitTransactions();
        }

        static ServerReadOnlyMode()
        {
            if (ServerConf.Get().IsMultiInstanceServer())
            {
                mSwitchModeLock = new MultiInstanceLock(
                    ShareFolder.Get().GetServerLockPathForObject("readonly_switch_mode"));

                mReadonlyStatusInfo = new MultiInstanceReadonlyStatusInfo();
                return;
            }

            mSwitchModeLock = new StandardMemoryLock();
            mReadonlyStatusInfo = new StandardReadonlyStatusInfo();
        }

        public static void Enter(
            IGetActiveCalls activeCalls,
            WaitForSingleRunningInstance.IGetRunningInstances getRunningInstances)
        {
            // The switch lock is held through waits with no time limit, so Leave and other Enter
            // calls block until this one finishes.
            mSwitchModeLock.Acquire();
            try
            {
                // Returns early in both the entering and the active states, since each reports as
                // enabled.
                if (IsReadonlyModeEnabled())
                    return;

                mReadonlyStatusInfo.SetEnablingReadonlyMode();

                mLog.DebugFormat("Enabling read-only mode. Waiting for all write operations to end.");
                int tickCountBefore = Environment.TickCount;

                // With an infinite timeout, false can only mean the wait itself failed. An
                // exception thrown here leaves the entering state in place, so the server stays
                // read-only until Leave is called.
                if (!WaitForWriteMethodsToEnd.TryWait(
                    Timeout.InfiniteTimeSpan,
                    activeCalls.GetRunningMethodCalls))
                    throw new Exception("Something wrong happened waiting for write methods to end when enabling read-only mode");

                if (!WaitForExplictTransactionsEnd.TryWait(
                    Timeout.InfiniteTimeSpan,
                    activeCalls.GetRunningExplicitTransactions))
                    throw new Exception("Something wrong happened waiting for explicit transactions to end when enabling read-only mode");

                if (!WaitForSingleRunningInstance.TryWait(
                    Timeout.InfiniteTimeSpan, getRunningInstances, CancellationToken.None))
                    throw new Exception("Something wrong happened waiting for other instances to end when enabling read-only mode");

                mLog.DebugFormat(
                    "Enabling read-only mode. {0} ms waiting for write operations end.",
                    Environment.TickCount - tickCountBefore
                );

                mReadonlyStatusInfo.SetReadonlyModeEnabled();
                mLog.DebugFormat("Read-only mode enabled.");
            }
            finally
            {
                mSwitchModeLock.Release();
            }
        }

        public static void Leave()
        {
            mSwitchModeLock.Acquire();
            try
            {
                if (!IsReadonlyModeEnabled())
                    return;

                mReadonlyStatusInfo.SetReadonlyModeDisabled();
                mLog.DebugFormat("Read-only mode disabled.");
            }
            finally
            {
                mSwitchModeLock.Release();
            }
        }

        /// <summary>
        /// The single-instance status is kept in memory. The multi-instance status is the first
        /// line of the status file, or inactive when that file is absent.
        /// </summary>
        public static string Status()
        {
            return mReadonlyStatusInfo.GetStatus();
        }


        public static bool IsReadonlyModeEnabled()
        {
            return mReadonlyStatusInfo.IsReadonlyModeEnabled();
        }

        interface IReadonlyStatusInfo
        {
            bool IsReadonlyModeEnabled();
            string GetStatus();
            void SetEnablingReadonlyMode();
            void SetReadonlyModeEnabled();
            void SetReadonlyModeDisabled();
        }

        /// <summary>
        /// Keeps the state in memory for a single server process, with a monitor so that the flag
        /// and the status text change together.
        /// </summary>
        class StandardReadonlyStatusInfo : IReadonlyStatusInfo
        {
            bool IReadonlyStatusInfo.IsReadonlyModeEnabled()
            {
                lock (mSyncLock)
                {
                    return mbIsReadonlyMode;
                }
            }

            string IReadonlyStatusInfo.GetStatus()
            {
                lock (mSyncLock)
                {
                    return mStatus;
                }
            }

            void IReadonlyStatusInfo.SetEnablingReadonlyMode()
            {
                lock (mSyncLock)
                {
                    mbIsReadonlyMode = true;
                    mStatus = ENTERING_READONLY_STATUS;
                }
            }

            void IReadonlyStatusInfo.SetReadonlyModeEnabled()
            {
                lock (mSyncLock)
                {
                    mbIsReadonlyMode = true;
                    mStatus = ACTIVE_READONLY_STATUS;
                }
            }

            void IReadonlyStatusInfo.SetReadonlyModeDisabled()
            {
                lock (mSyncLock)
                {
                    mbIsReadonlyMode = false;
                    mStatus = INACTIVE_READONLY_STATUS;
                }
            }

            bool mbIsReadonlyMode = false;
            string mStatus = INACTIVE_READONLY_STATUS;
            object mSyncLock = new object();
        }

        /// <summary>
        /// The status file's existence is the enabled flag, and its first line is the status text.
        /// A file-based lock orders access among instances.
        /// </summary>
        class MultiInstanceReadonlyStatusInfo : IReadonlyStatusInfo
        {
            string IReadonlyStatusInfo.GetStatus()
            {
                mSyncLock.Acquire();
                try
                {
                    if (!File.Exists(mStatusFilePath))
                        return INACTIVE_READONLY_STATUS;

                    using (StreamReader streamReader = new StreamReader(
                        new FileStream(
                            mStatusFilePath, FileMode.Open, FileAccess.Read, STATUS_SHARE)))
                    {
                        return streamReader.ReadLine();
                    }
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            bool IReadonlyStatusInfo.IsReadonlyModeEnabled()
            {
                mSyncLock.Acquire();
                try
                {
                    return File.Exists(mStatusFilePath);
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            /// <summary>
            /// OpenOrCreate does not truncate, so the later, shorter active line overwrites only
            /// the start of the entering text. GetStatus reads just the first line, which then
            /// reads active.
            /// </summary>
            void IReadonlyStatusInfo.SetEnablingReadonlyMode()
            {
                mSyncLock.Acquire();
                try
                {
                    using (StreamWriter streamWriter = BuildStreamWriter(mStatusFilePath))
                        streamWriter.WriteLine(ENTERING_READONLY_STATUS);
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            void IReadonlyStatusInfo.SetReadonlyModeEnabled()
            {
                mSyncLock.Acquire();
                try
                {
                    using (StreamWriter streamWriter = BuildStreamWriter(mStatusFilePath))
                        streamWriter.WriteLine(ACTIVE_READONLY_STATUS);
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            void IReadonlyStatusInfo.SetReadonlyModeDisabled()
            {
                mSyncLock.Acquire();
                try
                {
                    // File.Delete does not throw when the file is already missing.
                    File.Delete(mStatusFilePath);
                }
                finally
                {
                    mSyncLock.Release();
                }
            }

            static StreamWriter BuildStreamWriter(string path)
            {
                return new StreamWriter(
                    new FileStream(
                        path, FileMode.OpenOrCreate, FileAccess.Write, STATUS_SHARE));
            }

            /// <summary>
            /// Readers and writers in other instances may open, write or delete the file while it
            /// is open here.
            /// </summary>
            const FileShare STATUS_SHARE = FileShare.Read | FileShare.Write | FileShare.Delete;

            readonly string mStatusFilePath = ShareFolder.Get()
                .GetServerDataPath("readonly_status");

            /// <summary>
            /// This lock is separate from the switch lock, so a status read is not blocked while
            /// Enter is waiting.
            /// </summary>
            readonly ILock mSyncLock = new MultiInstanceLock(
                ShareFolder.Get().GetServerLockPathForObject("readonly_status"));
        }

        static readonly ILock mSwitchModeLock;
        static readonly IReadonlyStatusInfo mReadonlyStatusInfo;

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("ReadonlyMode");

        const string ENTERING_READONLY_STATUS =
            "Entering readonly mode. Waiting for write operations to finish";

        const string ACTIVE_READONLY_STATUS = "active";
        const string INACTIVE_READONLY_STATUS = "inactive";
    }
}
