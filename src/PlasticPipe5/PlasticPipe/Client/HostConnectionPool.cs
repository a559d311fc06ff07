/*
 * Keeps reusable client connections for one server URL and caps how many are open. GetConnection
 * takes the most recently released idle connection and cancels any dead ones it meets. It creates
 * a new connection through the creator only while the active count is below
 * ClientConnectionPool.MaxOpenConnections; otherwise it waits on mSyncLock until a release or
 * cancel pulses it. ReleaseConnection time-stamps a connection and returns it to the idle list,
 * CancelConnection closes it and frees its slot, and PurgeConnections closes idle connections
 * older than KeepAliveSeconds. mSyncLock guards the shared state.
 */
using System;
using System.Threading;
using System.Collections.Generic;

using PlasticPipe5.Codice.LogWrapper;

namespace PlasticPipe5.PlasticPipe.Client
{
    public class HostConnectionPool
    {
        public HostConnectionPool(string url)
        {
            mUrl = url;
        }

        internal IClientConnection GetConnection(PlasticServer plasticServer,
            IConnectionCreator connectionCreator)
        {
            IClientConnection conn = null;

            lock (mSyncLock)
            {
                while (true)
                {
                    if (mStandardConnectionPool.Count > 0)
                    {
                        // Taking from the end is LIFO: it reuses the freshest connection, and
                        // RemoveAt on the last item shifts nothing.
                        conn = mStandardConnectionPool[mStandardConnectionPool.Count - 1];
                        mStandardConnectionPool.RemoveAt(mStandardConnectionPool.Count - 1);

                        if (conn.IsAlive())
                        {
                            return conn;
                        }

                        DoCancelConnection(conn);
                    }
                    else if (mActiveConnections < ClientConnectionPool.MaxOpenConnections)
                        break;
                    else
                    {
                        mLog.DebugFormat("waiting for a connection to be freed <<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<");
                        // Wait releases the lock while blocked; the loop re-checks after each
                        // pulse because another waiter may already have taken the freed connection
                        // or slot.
                        Monitor.Wait(mSyncLock);
                    }
                }
            }


            // The connection is created outside the lock, so a slow connect does not block other
            // callers; the count rises only after creation succeeds, so a creator that throws
            // leaves mActiveConnections unchanged.
            conn = connectionCreator.CreateConnection(plasticServer, this);

            lock (mSyncLock)
            {
                mActiveConnections++;
            }

            return conn;
        }

        internal void ReleaseConnection(IClientConnection conn)
        {
            lock (mSyncLock)
            {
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

        internal void PurgeConnections()
        {
            lock (mSyncLock)
            {
                PurgeStandardConnections();
            }
        }

        void DoCancelConnection(IClientConnection conn)
        {
            try
            {
                // Callers must hold mSyncLock, as Monitor.PulseAll requires. The count is lowered
                // and waiters are woken before the close, so they learn of the freed slot even if
                // closing the stream throws.
                mActiveConnections--;
                Monitor.PulseAll(mSyncLock);
                conn.GetStream().Close();
                mLog.DebugFormat("Purging connection to {0}", mUrl);
            }
            catch(Exception ex)
            {
                mLog.ErrorFormat("Error trying to cancel conection to {0}. {1}", mUrl, ex.Message);
            }
        }

        void PurgeStandardConnections()
        {
            // Stepping i back after RemoveAt keeps the next item from being skipped: removing
            // index 2 of 5 shifts the old index 3 down to 2.
            for (int i = 0; i < mStandardConnectionPool.Count; i++)
            {
                IClientConnection conn = mStandardConnectionPool[i];

                if (IsStandardConnectionAlive(conn))
                    continue;

                DoCancelConnection(conn);
                mStandardConnectionPool.RemoveAt(i);
                i--;
            }
        }

        bool IsStandardConnectionAlive(IClientConnection conn)
        {
            return IsConnectionAlive(conn, ClientConnectionPool.KeepAliveSeconds);
        }

        bool IsConnectionAlive(IClientConnection conn, int keepAliveSeconds)
        {
            double totalSeconds = (DateTime.Now - conn.GetControlTime()).TotalSeconds;

            // Age is measured from the last release: with the default 30, a connection released 31
            // s ago is purged, and one released exactly 30 s ago is kept.
            return totalSeconds <= keepAliveSeconds;
        }

        Dictionary<Guid, IClientConnection> mDedicatedConnectionsInStandby =
                new Dictionary<Guid, IClientConnection>();

        object mSyncLock = new object();

        List<IClientConnection> mStandardConnectionPool = new List<IClientConnection>();

        int mActiveConnections = 0;

        string mUrl;

        static readonly ILog mLog = LogManager.GetLogger("Channel");
    }
}
