/*
 * Keeps a per-host stack of reusable client connections and caps how many exist at once.
 * GetConnection takes the most recently released idle connection. When none is idle, it either
 * takes a free slot and creates a connection through IConnectionCreator, or waits on mSyncLock
 * until ReleaseConnection, a cancel or CloseAllConnections pulses it. ReleaseConnection stamps a
 * control time that PurgeConnections later compares against the keep-alive limit to drop stale
 * idle connections. Static test settings can force released connections to be closed instead of
 * reused.
 */
namespace PlasticPipe.Client 
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Codice.LogWrapper;

    /// <summary>
    /// Pools connections for one host. mActiveConnections counts connections being created or
    /// created and not yet cancelled, whether handed out or idle, and is held to
    /// MaxOpenConnections. All instance state is guarded by mSyncLock.
    /// </summary>
    public class HostConnectionPool
    {
        public HostConnectionPool(string url)
        {
            mUrl = url;
        }

        /// <summary>
        /// Returns how many idle connections were closed. Connections that are handed out are
        /// untouched and keep their slots.
        /// </summary>
        internal int CloseAllConnections() 
        {
            List<IClientConnection> connListCopy;

            lock (mSyncLock) 
            {
                // Connections are copied and closed outside the lock so slow closes do not hold up
                // other threads. Only the idle connections give back their slots; handed-out ones
                // give theirs back when cancelled. PulseAll wakes waiters for the freed slots.
                connListCopy = new List<IClientConnection>(mStandardConnectionPool);
                mStandardConnectionPool.Clear();
                mActiveConnections -= connListCopy.Count;
                Monitor.PulseAll(mSyncLock);
            }

            foreach (IClientConnection conn in connListCopy)
            {
                CloseConnection(conn);
            }

            return connListCopy.Count;
        }

        /// <summary>
        /// The pool acts as a stack, so the last connection released is the first one reused. An
        /// idle connection that fails IsAlive is cancelled, which frees its slot, and the loop
        /// tries the next one.
        /// </summary>
        internal IClientConnection GetConnection(
            PlasticServer plasticServer,
            IConnectionCreator connectionCreator,
            int connTimeoutMillisec,
            bool bCheckSslCertificateRevocation)
        {
            IClientConnection conn = null;

            lock (mSyncLock)
            {
                for (; ; )
                {
                    if (mStandardConnectionPool.Count > 0)
                    {
                        conn = mStandardConnectionPool[mStandardConnectionPool.Count - 1];
                        mStandardConnectionPool.RemoveAt(mStandardConnectionPool.Count - 1);

                        if (conn.IsAlive())
                            return conn;

                        DoCancelConnection(conn);
                        continue; /* try to pick another connection */
                    }

                    if (mActiveConnections >= ClientConnectionPool.MaxOpenConnections) 
                    {
                        mLog.DebugFormat("waiting for a connection to be freed <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");

                        // Wait releases mSyncLock while blocked and takes it back before
                        // returning. The loop then checks again, because another caller may have
                        // taken the freed slot first.
                        Monitor.Wait(mSyncLock);
                        continue;
                    }

                    // The slot is taken before the lock is left, so callers creating at once
                    // cannot pass MaxOpenConnections together.
                    mActiveConnections++;
                    break; /* create a new connection */
                }
            }

            // Created outside the lock so a slow connect does not block other callers. A throwing
            // creator gives its slot back.
            try
            {
                conn = connectionCreator.CreateConnection(
                    plasticServer,
                    this,
                    connTimeoutMillisec,
                    bCheckSslCertificateRevocation);
            }
            catch
            {
                lock (mSyncLock)
                {
                    mActiveConnections--;
                    Monitor.PulseAll(mSyncLock);
                }
                throw;
            }

            return conn;
        }

        /// <summary>
        /// The connection is returned without touching mActiveConnections, because an idle
        /// connection still holds its slot.
        /// </summary>
        internal void ReleaseConnection(IClientConnection conn)
        {
            mReleasedConnectionsForTesting++;

            // This only applies once the testing setter has run. With frequency 3, the 3rd, 6th
            // and 9th releases across all pools cancel the connection instead of keeping it.
            if (!mbReuseConnections && ((
                mReleasedConnectionsForTesting % mCloseConnectionAfterReleaseFrequency) == 0))
            {
                CancelConnection(conn);
                return;
            }

            lock (mSyncLock)
            {
                // The stamp records when the connection went idle, and IsConnectionAlive measures
                // from it.
                conn.SetControlTime(DateTime.Now);
                mStandardConnectionPool.Add(conn);
                Monitor.PulseAll(mSyncLock);
            }
        }

        internal void CancelConnection(IClientConnection conn)
        {
            lock (mSyncLock)
            {
                DoCancelConnection(conn);
            }
        }

        /// <summary>
        /// Cancels every idle connection idle longer than KeepAliveSeconds, or every idle
        /// connection when IsInTesting is set. The i-- undoes the index step after RemoveAt so the
        /// element shifted into slot i is still checked.
        /// </summary>
        internal void PurgeConnections() 
        {
            lock (mSyncLock) 
            {
                for (int i = 0; i < mStandardConnectionPool.Count; i++) 
                {
                    IClientConnection conn = mStandardConnectionPool[i];

                    if (!ClientConnectionPoolSetting.IsInTesting && IsStandardConnectionAlive(conn))
                        continue;

                    DoCancelConnection(conn);
                    mStandardConnectionPool.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// The caller must hold mSyncLock, since PulseAll throws otherwise. The slot is freed and
        /// waiters are woken before the close, and Close then runs while the lock is still held.
        /// </summary>
        private void DoCancelConnection(IClientConnection conn) 
        {
            mActiveConnections--;
            Monitor.PulseAll(mSyncLock);

            CloseConnection(conn);

            mLog.DebugFormat("Purging connection to {0}", mUrl);
        }

        /// <summary>
        /// A failing Close is logged and swallowed, so cancelling and purging always finish.
        /// </summary>
        private void CloseConnection(IClientConnection conn) 
        {
            try 
            {
                conn.Close();
            } 
            catch (Exception e) 
            {
                mLog.ErrorFormat("Error trying to close connection to {0}. {1}", mUrl, e.Message);
            }
        }

        bool IsStandardConnectionAlive(IClientConnection conn)
        {
            return IsConnectionAlive(conn, ClientConnectionPool.KeepAliveSeconds);
        }

        /// <summary>
        /// The comparison is inclusive. With a limit of 60, a connection stamped 60 seconds ago is
        /// kept, and one stamped 61 seconds ago is purged.
        /// </summary>
        bool IsConnectionAlive(IClientConnection conn, int keepAliveSeconds) 
        {
            return (DateTime.Now - conn.GetControlTime()).TotalSeconds <= keepAliveSeconds;
        }

        public static void CloseConnectionsAfterRequestsForTesting()
        {
            SetCloseConnectionAfterRequestFrequencyForTesting(1);
        }

        /// <summary>
        /// These statics are shared by every HostConnectionPool, so this setting affects connection
        /// reuse process-wide.
        /// </summary>
        public static void SetCloseConnectionAfterRequestFrequencyForTesting(int frequency)
        {
            mbReuseConnections = false;
            mCloseConnectionAfterReleaseFrequency = frequency;
            mLog.DebugFormat(
                "Close connection after {0} requests.",
                frequency);
        }

        /// <summary>
        /// The release counter is shared by all pools and is only read when reuse is off.
        /// </summary>
        static volatile int mReleasedConnectionsForTesting = 0;
        static volatile bool mbReuseConnections = true;
        static volatile int mCloseConnectionAfterReleaseFrequency = 0;

        string mUrl;
        /// <summary>
        /// Slots in use by connections being created, handed out or idle. It is always changed
        /// under mSyncLock.
        /// </summary>
        int mActiveConnections;
        object mSyncLock = new object();
        List<IClientConnection> mStandardConnectionPool = new List<IClientConnection>();
        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
