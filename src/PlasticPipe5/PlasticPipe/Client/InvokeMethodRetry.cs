/*
 * Decides whether a failed remote method call should be retried, and waits before the retry. The
 * caller passes the failure to HandleRetry with a retry counter that it owns. HandleRetry checks
 * three things: the method name must be on a fixed read or write list, the failure must be a
 * socket error of a retryable kind, and the wait table must not be used up. For host-not-found
 * errors on a first attempt, it also needs a successful connection to that host in the last 10
 * seconds, recorded through AddRecentConnection in a lock-guarded dictionary shared by all
 * threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Threading;

using PlasticPipe5.Codice.LogWrapper;
using PlasticPipe5.PlasticPipe.Remoting;

namespace PlasticPipe5.PlasticPipe.Client
{
    static class InvokeMethodRetry
    {
        /// <summary>
        /// Returns true only after sleeping, which tells the caller to invoke again; on true,
        /// retryCount has been advanced, so the caller must keep passing the same variable across
        /// attempts.
        /// </summary>
        internal static bool HandleRetry(
            Exception e, IMethodMessage msg, PlasticUrl url, ref uint retryCount)
        {
            MethodRetryType retryType = GetMethodRetryType(msg);

            if (retryType == MethodRetryType.DontRetry)
                return false;

            // Passing retryCount > 0 as "retry in progress" means host-not-found errors skip the
            // recent-connection check once the first retry has been granted.
            if (!HasToHandleSocketException(
                    msg, e, url.Host, retryCount > 0))
                return false;

            // Indexed by retryCount, so its length sets the retry limit: 10 retries, waiting 29
            // seconds in total.
            int [] waitTimes = new int []
            { 2 * 1000, 5 * 1000, 1 * 1000, 10 * 1000,
              1 * 1000, 2 * 1000, 1 * 1000, 1 * 1000,
              5 * 1000, 1 * 1000 };

            // For example, retryCount 0 sleeps 2000 ms and becomes 1, retryCount 3 sleeps 10000
            // ms, and retryCount 10 fails here without sleeping.
            if (retryCount >= waitTimes.Length)
            {
                mLog.InfoFormat(
                    "{0} retried {1} times and still can't connect. Failing. {2}",
                    msg.Uri + "." + msg.MethodName,
                    retryCount,
                    e.Message);

                return false;
            }

            mLog.InfoFormat(
                "{0} waiting {1} ms before retrying the connection",
                msg.Uri + "." + msg.MethodName,
                waitTimes[retryCount]);

            Thread.Sleep(waitTimes[retryCount]);

            // Only write commands can retry with the main server
            if (retryType == MethodRetryType.Write && retryCount == 0)
            {
                // This is done only on the first retry; later retries reuse the rewritten __Uri
                // already stored in the message properties.
                msg.Properties["__Uri"] =
                    PlasticUrl.GetMethodRetryUrl(url);
            }

            retryCount++;
            return true;
        }

        /// <summary>
        /// Only logs; the retry count is the one HandleRetry left in the caller's variable.
        /// </summary>
        internal static void NotifySuccess(IMethodMessage msg, uint retryCount)
        {
            mLog.InfoFormat("{0} success after {1} retries",
                msg.Uri + "." + msg.MethodName,
                retryCount);
        }

        /// <summary>
        /// Stamps the host with the current tick count, which lets host-not-found failures to it be
        /// retried for the next 10 seconds.
        /// </summary>
        internal static void AddRecentConnection(string host)
        {
            mRecentConnections.Add(host);
        }

        /// <summary>
        /// Matches only on the method name, whatever the Uri; any name not listed maps to
        /// DontRetry.
        /// </summary>
        static MethodRetryType GetMethodRetryType(IMethodMessage msg)
        {
            switch(msg.MethodName)
            {
                // read methods

                case "GetChangesetsOnBranch":
                    return MethodRetryType.Read;
                case "ResolveChangeset":
                    return MethodRetryType.Read;
                case "GetUtcTimestamp":
                    return MethodRetryType.Read;
                case "StartImportPackage":
                    return MethodRetryType.Read;
                case "GetStatus":
                    return MethodRetryType.Read;
                case "GetPushedFileRevisions":
                    return MethodRetryType.Read;
                case "GetPackage":
                    return MethodRetryType.Read;
                case "GetObjectData":
                    return MethodRetryType.Read;
                case "GetObjectsData":
                    return MethodRetryType.Read;
                case "NetworkBenchmarkDownload":
                    return MethodRetryType.Read;
                case "GetCloudRoleUrl":
                    return MethodRetryType.Read;
                case "GetCloudStorageConfiguration":
                    return MethodRetryType.Read;
                case "ContactServer":
                    return MethodRetryType.Read;
                case "GetReplicationSyncStatus":
                    return MethodRetryType.Read;

                case "KeepTransactionAlive":
                    return MethodRetryType.Read;
                case "RestoreTransactionAlive":
                    return MethodRetryType.Read;

                // write methods:

                case "NetworkBenchmarkUpload":
                    return MethodRetryType.Write;
                case "SendPackage":
                    return MethodRetryType.Write;
                case "ReplicationSetObjectData":
                    return MethodRetryType.Write;
                case "ImportPackage":
                    return MethodRetryType.Write;
                case "Finish":
                    return MethodRetryType.Write;
                case "StartGetPackage":
                    return MethodRetryType.Write;
            }

            return MethodRetryType.DontRetry;
        }

        /// <summary>
        /// An IOException counts only when it wraps a SocketException, which is then checked in its
        /// place; any other exception type stops the retry.
        /// </summary>
        static bool HasToHandleSocketException(
            IMethodMessage msg, Exception e, string server, bool bRetryInProgress)
        {
            if (e is IOException)
            {
                if (!(e.InnerException is SocketException))
                {
                    mLog.DebugFormat(
                        "HasToHandleSocketException. IOException doesn't wrap a SocketException: {0}. Aborting retry",
                        e.Message);
                    return false;
                }

                e = e.InnerException;
            }

            if (!(e is SocketException))
            {
                mLog.DebugFormat(
                    "HasToHandleSocketException. Exception is not a SocketException: {0}. Aborting retry",
                    e.Message);
                return false;
            }

            // The SocketException error code is read as a SocketError value so it can be matched
            // against the two lists below.
            SocketError sErr = (SocketError) ((SocketException)e).ErrorCode;

            mLog.DebugFormat(
                "HasToHandleSocketException. SocketError: {0}. Exception: {1}",
                sErr,
                e.Message);

            // Aborted, reset or timed-out connections are retried whether or not the host was
            // reached recently.
            if (IsSocketClosed(sErr))
                return true;

            if (!IsHostNotFound(sErr))
                return false;

            // Once retrying has started, host-not-found errors keep being retried until the wait
            // table runs out.
            if (bRetryInProgress)
                return true;

            // For example, ConnectionRefused on a first attempt is retried if the host was
            // recorded 4 seconds ago, but not if it was 12 seconds ago or never.
            bool bRecent = mRecentConnections.IsLastConnectionRecent(server);

            if (!bRecent)
            {
                mLog.DebugFormat(
                    "{0}. Host not found but won't retry because the last successful connection" +
                    " is too old",
                    msg.Uri + "." + msg.MethodName);
            }

            return bRecent;
        }

        static bool IsHostNotFound(SocketError socketError)
        {
            SocketError [] errorsToCheck = new SocketError []
            {
            SocketError.HostNotFound,
            SocketError.TryAgain,
            SocketError.HostDown,
            SocketError.HostUnreachable,
            SocketError.NetworkUnreachable,
            SocketError.ConnectionRefused,
            SocketError.NoData
            };

            return Array.IndexOf(
                errorsToCheck, socketError) >= 0;
        }

        static bool IsSocketClosed(SocketError socketError)
        {
            SocketError [] errorsToCheck = new SocketError []
            {
            SocketError.ConnectionAborted,
            SocketError.ConnectionReset,
            SocketError.TimedOut
            };

            return Array.IndexOf(
                errorsToCheck, socketError) >= 0;
        }

        /// <summary>
        /// A single static instance is shared by all callers, so every read and write of the
        /// dictionary goes through mLock.
        /// </summary>
        class RecentConnections
        {
            internal void Add(string server)
            {
                lock(mLock)
                {
                    if (mRecentConnections.ContainsKey(server))
                        mRecentConnections[server] = Environment.TickCount;
                    else
                        mRecentConnections.Add(server, Environment.TickCount);
                }
            }

            internal bool IsLastConnectionRecent(string server)
            {
                long lastConnection;

                lock (mLock)
                {
                    if (mRecentConnections.TryGetValue(
                         server, out lastConnection))
                    {
                        // Both values are Environment.TickCount milliseconds; a stamp of 100000
                        // checked at 108000 gives 8000, which is below 10000, so it counts as
                        // recent.
                        return (Environment.TickCount - lastConnection) < RecentConnectionRange;
                    }

                    return false;
                }
            }

            object mLock = new object();
            Dictionary<string, long> mRecentConnections = new Dictionary<string, long>();

            const long RecentConnectionRange = 10000; // 10 seconds
        }

        enum MethodRetryType
        {
            DontRetry = 0,
            Read = 1,
            Write = 2
        }

        static RecentConnections mRecentConnections = new RecentConnections();

        static ILog mLog = LogManager.GetLogger("ClientSink-MethodRetry");
    }
}
