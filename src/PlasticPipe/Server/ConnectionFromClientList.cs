/*
 * Keeps a global, lock-protected list of client connections and runs a background collector that
 * closes connections which sit idle, hang in SSL authentication or are abandoned. Connections join
 * through Add and leave through Remove. The collector works on a copy of the list taken each
 * cycle, so closing connections never holds the list lock. TimeInBeginReceive is a per-connection
 * stopwatch for time spent waiting for data while no method is being served, and it feeds the
 * collector's first check.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

namespace PlasticPipe.Server
{
    public static class ConnectionFromClientList
    {
        public enum Status
        {
            Waiting,
            SslAuth,
            Active
        }

        public interface IConnection
        {
            void FinishConn();
            int GetMsecWaitingInBeginReceive();

            long GetId();
            string GetUnderlyingProtocol();
            Status GetCurrentStatus();
            DateTime GetUtcDateCreated();
            DateTime GetUtcDateEnteredCurrentStatus();
            string GetClientAddress();
            string GetLocalEndPoint();
            long GetRequestAttendedCount();
        }

        /// <summary>
        /// Each call builds and starts a new collector thread and replaces the stored one. Timeouts
        /// are in milliseconds, except the abandoned limit, which is a TimeSpan.
        /// </summary>
        public static void StartCollector(
            int connWaitingInBeginReceiveTimeoutMillis, 
            int connProcessingSslAuthTimeoutMillis, 
            int connUnusedTimeoutMillis, 
            TimeSpan connAbandonedTimeoutTimeSpan, 
            int connCollectorFrequencyMillis)
        {
            mCollector = new Collector(
                connWaitingInBeginReceiveTimeoutMillis,
                connProcessingSslAuthTimeoutMillis,
                connUnusedTimeoutMillis,
                connAbandonedTimeoutTimeSpan,
                connCollectorFrequencyMillis);
            mCollector.Run();
        }

        public static void StopCollector()
        {
            if (mCollector == null)
                return;

            mCollector.Stop();
        }

        public static int GetCount()
        {
            lock (mLock)
            {
                return mList.Count;
            }
        }

        public static void Add(IConnection conn)
        {
            lock (mLock)
            {
                mList.Add(conn);
            }
        }

        /// <summary>
        /// Swaps in an empty list under the lock, then finishes the old connections outside it, so
        /// the list is empty at once even if finishing is slow.
        /// </summary>
        public static void ResetForTesting()
        {
            List<IConnection> copy;

            lock (mLock)
            {
                copy = mList;
                mList = new List<IConnection>();
            }

            foreach (IConnection conn in copy)
                conn.FinishConn();
        }

        /// <summary>
        /// Closes every active connection with the server
        /// </summary>
        public static void CloseAll()
        {
            List<IConnection> copy;

            lock (mLock)
            {
                // Copies under the lock and finishes outside it, so Add or Remove can run while
                // connections close.
                copy = new List<IConnection>(mList);
            }

            foreach (IConnection conn in copy)
                conn.FinishConn();
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while the live list changes.
        /// </summary>
        public static List<IConnection> GetConnections()
        {
            lock (mLock)
            {
                return new List<IConnection>(mList);
            }
        }

        internal static void Remove(IConnection conn)
        {
            lock (mLock)
            {
                mList.Remove(conn);
            }
        }

        internal class Collector
        {
            internal Collector(
                int connWaitingInBeginReceiveTimeoutMillis,
                int connProcessingSslAuthTimeoutMillis,
                int connUnusedTimeoutMillis,
                TimeSpan connAbandonedTimeoutTimeSpan,
                int connCollectorFrequencyMillis)
            {
                mConnWaitingInBeginReceiveTimeoutMillis = connWaitingInBeginReceiveTimeoutMillis;
                mConnProcessingSslAuthTimeoutMillis = connProcessingSslAuthTimeoutMillis;
                mConnUnusedTimeoutMillis = connUnusedTimeoutMillis;
                mConnAbandonedTimeoutTimeSpan = connAbandonedTimeoutTimeSpan;
                mConnCollectorFrequencyMillis = connCollectorFrequencyMillis;
            }

            internal void Run()
            {
                mThread = new Thread(ThreadProc);
                mThread.IsBackground = true;
                mThread.Name = "ConnectionCollector";
                mThread.Start();
            }

            /// <summary>
            /// Sets the finish flag and pulses under the lock, then waits for the thread to exit. A
            /// second call returns at once because mThread is null by then.
            /// </summary>
            internal void Stop()
            {
                if (mThread == null)
                    return;

                // The TickCount difference gives the shutdown time logged below.
                int startTime = Environment.TickCount;

                lock (mConnCollectorLock)
                {
                    mbFinish = true;
                    Monitor.Pulse(mConnCollectorLock);
                }

                mThread.Join();
                mThread = null;

                mLog.DebugFormat(
                    "Connection collector finished in {0} ms", 
                    Environment.TickCount - startTime);
            }

            /// <summary>
            /// Each cycle waits up to the collector frequency, takes a snapshot of the list and
            /// checks every connection. A pulse from Stop ends the loop. Any exception in a cycle
            /// is logged and the loop carries on.
            /// </summary>
            void ThreadProc()
            {
                while (true)
                {
                    try
                    {
                        lock (mConnCollectorLock)
                        {
                            // Checked before waiting, so a Stop that pulsed before this thread
                            // reached Wait is still seen.
                            if (mbFinish)
                                break;

                            // Wait returns true only when pulsed, and only Stop pulses. A timeout
                            // returns false and starts a check cycle.
                            if (Monitor.Wait(mConnCollectorLock, mConnCollectorFrequencyMillis))
                            {
                                mLog.Info("Thread finishing");
                                break;
                            }
                        }

                        List<IConnection> connections =
                           GetConnections();

                        // Nothing to check this cycle, so the loop goes back to waiting.
                        if (connections.Count == 0)
                            continue;

                        mLog.InfoFormat(
                            "{0} connections in the list (ThreadPool - threads:{1} queue:{2}).",
                            connections.Count,
                            ThreadPool.ThreadCount,
                            ThreadPool.PendingWorkItemCount);

                        foreach (IConnection conn in connections)
                        {
                            CollectConnectionIfNeeded(
                                conn, 
                                mConnWaitingInBeginReceiveTimeoutMillis,
                                mConnProcessingSslAuthTimeoutMillis,
                                mConnUnusedTimeoutMillis,
                                mConnAbandonedTimeoutTimeSpan);
                        }
                    }
                    catch (Exception e)
                    {
                        mLog.ErrorFormat(
                            "Error happened in connection collector thread: {0}", e.Message);
                    }
                }
            }

            /// <summary>
            /// Runs the checks in a fixed order, and at most one of them closes the connection.
            /// First comes too long waiting in receive (any status), then too long in SSL
            /// authentication, then, only for Waiting connections, the unused and abandoned limits.
            /// Example: with an unused limit of 30000 ms, a Waiting connection idle for 45 s that
            /// served no request is closed, while one that served 3 requests stays until the
            /// abandoned limit passes.
            /// </summary>
            static void CollectConnectionIfNeeded(
                IConnection conn,
                int connWaitingInBeginReceiveTimeoutMillis,
                int connProcessingSslAuthTimeoutMillis,
                int connUnusedTimeoutMillis,
                TimeSpan connAbandonedTimeoutTimeSpan)
            {
                if (conn.GetMsecWaitingInBeginReceive()
                    > connWaitingInBeginReceiveTimeoutMillis)
                {
                    mLog.InfoFormat(
                        "Connection [{0}] has been waiting for more " +
                        "than {1} ms doing nothing... closing",
                        conn.GetId(),
                        connWaitingInBeginReceiveTimeoutMillis);

                    conn.FinishConn();
                    return;
                }

                if (conn.GetCurrentStatus() == Status.SslAuth)
                {
                    // Measured from when the connection entered its current status, not from when
                    // it was created.
                    if ((DateTime.UtcNow - conn.GetUtcDateEnteredCurrentStatus()).TotalMilliseconds >
                        connProcessingSslAuthTimeoutMillis)
                    {
                        mLog.InfoFormat(
                            "Connection [{0}] has been waiting for more " +
                            "than {1} ms in SSL Auth. Closing",
                            conn.GetId(),
                            connProcessingSslAuthTimeoutMillis);

                        conn.FinishConn();
                        return;
                    }
                }

                if ((conn.GetCurrentStatus() != Status.Waiting))
                    return;

                TimeSpan timeInStatus =
                    DateTime.UtcNow - conn.GetUtcDateEnteredCurrentStatus();

                if ((conn.GetRequestAttendedCount() == 0) &&
                    (timeInStatus.TotalMilliseconds > connUnusedTimeoutMillis))
                {
                    mLog.InfoFormat(
                        "Connection [{0}] has been waiting for more " +
                        "than {1} ms and didn't process a single request. " +
                        "Closing.",
                        conn.GetId(),
                        connUnusedTimeoutMillis);

                    conn.FinishConn();
                    return;
                }

                // Time equal to or above the abandoned limit falls through to closing.
                if (timeInStatus < connAbandonedTimeoutTimeSpan)
                    return;

                mLog.InfoFormat(
                    "Connection [{0}] has been waiting for more " +
                    "than {1}. Closing.",
                    conn.GetId(),
                    connAbandonedTimeoutTimeSpan);

                conn.FinishConn();
            }

            static readonly ILog mLog = LogManager.GetLogger(
                "ConnectionFromClientList.Collector");

            bool mbFinish;
            Thread mThread;

            readonly object mConnCollectorLock = new object();

            readonly int mConnWaitingInBeginReceiveTimeoutMillis;
            readonly int mConnProcessingSslAuthTimeoutMillis;
            readonly int mConnUnusedTimeoutMillis;
            readonly TimeSpan mConnAbandonedTimeoutTimeSpan;
            readonly int mConnCollectorFrequencyMillis;
        }

        /// <summary>
        /// Tracks how long a connection has waited for incoming data. Time spent processing a
        /// method does not count, and the clock restarts when a method finishes. Example: Enter at
        /// tick 1000, EnterMethod, LeaveMethod at 5000, then GetMsecs at 8000 returns 3000.
        /// </summary>
        internal class TimeInBeginReceive
        {
            internal void Enter()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    mbInside = true;
                    mStartTime = Environment.TickCount;
                }
            }

            internal void Leave()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    mbInside = false;
                }
            }

            internal void EnterMethod()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    mbProcessingMethod = true;
                }
            }

            internal void LeaveMethod()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    mbProcessingMethod = false;
                    mStartTime = Environment.TickCount;
                }
            }

            internal int GetMsecs()
            {
                lock (mTimeInBeginReceiveLock)
                {
                    if (!mbInside)
                        return 0;

                    if (mbProcessingMethod)
                        return 0;

                    // Unchecked int subtraction keeps the result right across a TickCount wrap, as
                    // long as the interval is under about 24.8 days.
                    return Environment.TickCount - mStartTime;
                }
            }

            bool mbInside;
            // server is servicing a client call, not doing nothing
            bool mbProcessingMethod;

            int mStartTime;

            readonly object mTimeInBeginReceiveLock = new object();
        }

        static Collector mCollector;

        /// <summary>
        /// Not readonly because ResetForTesting replaces it; it is always read and written under
        /// mLock.
        /// </summary>
        static List<IConnection> mList = new List<IConnection>();

        static readonly object mLock = new object();
    }
}
