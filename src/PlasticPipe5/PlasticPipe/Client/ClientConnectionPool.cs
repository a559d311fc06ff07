using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

using PlasticPipe5.Codice.LogWrapper;

namespace PlasticPipe5.PlasticPipe.Client
{
    /// <summary>
    /// Repository of connections so that connections can be reused.
    /// </summary>
    public static class ClientConnectionPool
    {
        /// <summary>
        /// Indicates if I am being tested.
        /// The connection collector thread will exit as soon as it realizes
        /// it is in testmode.
        ///
        /// Set by ClientTestHelper in the tests.
        /// </summary>
        public static bool IsInTesting = false;

        /// <summary>
        /// Repository of connection pools. One conneciton pool per host as
        /// defined in PlasticServer.GetFullFormedUrl()
        /// </summary>
        static Hashtable mPools = new Hashtable();

        static int mMaxOpenConnections = System.Int32.MaxValue;
        public static int MaxOpenConnections
        {
            get { return mMaxOpenConnections; }
        }

        static int mKeepAliveSeconds = 30;
        public static int KeepAliveSeconds
        {
            get { return mKeepAliveSeconds; }
        }

        /// <summary>
        /// Get a connection from the pool. If there isn't any, one
        /// is created by calling the connectionCreator passed as
        /// a parameter.
        /// </summary>
        /// <returns>The connection.</returns>
        /// <param name="plasticServer">Plastic server.</param>
        /// <param name="connectionCreator">Connection creator.</param>
        public static IClientConnection GetConnection(
            PlasticServer plasticServer,
            IConnectionCreator connectionCreator)
        {
            return GetHostConnectionPool(
                plasticServer.GetFullFormedUrl()).GetConnection
                (plasticServer, connectionCreator);
        }


        /// <summary>
        /// The thread that periodically closes inactive connections.
        /// </summary>
        static Thread mPoolThread;

        /// <summary>
        /// Static constructor to start the thread.
        /// </summary>
        static ClientConnectionPool()
        {
            // A static constructor runs before any test can set IsInTesting, unless it was set
            // before first access of this class.
            if (IsInTesting)
                return;

            mPoolThread = new Thread(ConnectionCollector);
            
            // A background thread does not keep the process alive at exit.
            mPoolThread.IsBackground = 
                true;
            mPoolThread.Start();
        }

        /// <summary>
        /// Shutdown the connection pool
        /// </summary>
        public static void Shutdown()
        {
            if (mPoolThread != null)
            {
                // Thread.Abort ends the collector; it is not restarted, so idle connections stop
                // being purged afterwards.
                mPoolThread.Abort();
            }
        }


        /// <summary>
        /// Gets the connection pool for a host from the repository of pools.
        /// </summary>
        /// <returns>The host connection pool.</returns>
        /// <param name="url">URL for the host</param>
        static HostConnectionPool GetHostConnectionPool(string url)
        {
            HostConnectionPool hostPool;

            // Lookup and insert are done under one lock so two callers for the same URL always
            // share one pool.
            lock(mPools)
            {
                hostPool = (HostConnectionPool)mPools[url];
                if (hostPool == null)
                {
                    hostPool = new HostConnectionPool(url);
                    mPools[url] = hostPool;
                }
            }

            return hostPool;
        }


        /// <summary>
        /// Thread to periodically close inactive connections.
        /// </summary>
        static void ConnectionCollector()
        {
            if (IsInTesting)
                return;

            while(true)
            {
                // Idle connections are checked every three seconds, so one may outlive the
                // keep-alive by up to that long.
                Thread.Sleep(3000);

                if (IsInTesting)
                    return;

                ICollection hostPools;
                // The whole sweep holds the repository lock, so GetConnection for a new host waits
                // until every pool is purged.
                lock (mPools)
                {
                    hostPools = mPools.Values;

                    foreach (HostConnectionPool hostPool in hostPools)
                        hostPool.PurgeConnections();
                }
            }
        }
    }
}
