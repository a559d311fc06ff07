/*
 * Keeps one HostConnectionPool per server URL in a process-wide table, hands out connections from
 * those pools, and runs a background collector thread that purges pooled connections every three
 * seconds. GetConnection looks up or lazily creates the host pool under mSyncLock, and refuses
 * work once Shutdown has set the shutdown flag. Shutdown stops the collector, if one was started,
 * by clearing its run flag and pulsing it under mCollectorLock. It then joins the thread and
 * closes every connection in every host pool. While ClientConnectionPoolSetting.IsInTesting is
 * true, no collector runs and Shutdown does not block later GetConnection calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

using Codice.LogWrapper;

using PlasticPipe.Certificates;

namespace PlasticPipe.Client
{
    public static class ClientConnectionPoolSetting
    {
        /// <summary>
        /// When true, StartConnectionCollector starts no thread, a running collector exits at its
        /// next check, and Shutdown leaves the shutdown flag unset so the pool stays usable
        /// afterwards.
        /// </summary>
        public static bool IsInTesting { get; set; }
    }

    public static class ClientConnectionPool
    {
        public static void StartConnectionCollector()
        {
            if (ClientConnectionPoolSetting.IsInTesting)
                return;

            if (mbIsShutDown)
            {
                mLog.Debug(
                    "StartConnectionCollector: skipping because we're shutting down");
                return;
            }

            mLog.Debug("StartConnectionCollector");

            // Set before Start so the collector's loop condition is already true when the new
            // thread first checks it.
            mbRunCollectorThread = true;

            mPoolThread = new Thread(new ThreadStart(ConnectionCollector));
            // A background thread, so the collector does not keep the process alive if Shutdown is
            // never called.
            mPoolThread.IsBackground = true;
            mPoolThread.Name = "Plastic SCM Client Connection Pool thread";
            mPoolThread.Start();
        }

        public static void Shutdown()
        {
            mLog.Debug("Shutdown");

            if (!ClientConnectionPoolSetting.IsInTesting)
                mbIsShutDown = true;

            if (mPoolThread != null)
            {
                // Clearing the flag and pulsing under the lock wakes the collector from
                // Monitor.Wait at once instead of after up to 3000 ms; Join then waits until it
                // has left its loop.
                lock (mCollectorLock)
                {
                    mbRunCollectorThread = false;
                    Monitor.PulseAll(mCollectorLock);
                }

                mPoolThread.Join();
            }

            // Runs even when no collector thread was ever started.
            CloseAllConnections();
        }

        public static int MaxOpenConnections
        {
            get { return mMaxOpenConnections; }
        }

        public static int KeepAliveSeconds
        {
            get { return mKeepAliveSeconds; }
        }

        /// <summary>
        /// Get a pooled connection.
        /// </summary>
        /// <param name="plasticServer">Plastic server URI.</param>
        /// <param name="connectionCreator">Connection creator.</param>
        /// <param name="connTimeoutMillisec">Timeout value in millisecond.</param>
        /// <param name="bCheckSslCertificateRevocation">Checks SSL certificate revocation.</param>
        /// <returns>Return a connection just like the one returned from the 'connection creator'.</returns>
        /// <exception cref="ObjectDisposedException">The ClientConnectionPool is in the middle of shutting down.</exception>
        public static IClientConnection GetConnection(
            PlasticServer plasticServer, 
            IConnectionCreator connectionCreator, 
            int connTimeoutMillisec,
            bool bCheckSslCertificateRevocation)
        {
            ThrowIfShuttingDown();

            HostConnectionPool pool = GetHostConnectionPool(plasticServer.OriginalUrl);
            IClientConnection result = pool.GetConnection(
                plasticServer,
                connectionCreator,
                connTimeoutMillisec,
                bCheckSslCertificateRevocation);

            // Checked again because shutdown may begin while the host pool is creating a
            // connection; in that case the caller gets ObjectDisposedException instead of the
            // connection.
            ThrowIfShuttingDown();

            return result;
        }

        public static void PurgeConnections()
        {
            lock (mSyncLock)
            {
                ICollection pools = mPools.Values;
                foreach (HostConnectionPool pool in pools)
                {
                    pool.PurgeConnections();
                }
            }
        }

        static void CloseAllConnections()
        {
            mLog.Debug("CloseAllConnections");

            int totalNumInUse = 0;

            lock (mSyncLock)
            {
                ICollection pools = mPools.Values;
                foreach (HostConnectionPool pool in pools)
                {
                    totalNumInUse += pool.CloseAllConnections();
                }
            }

            if (totalNumInUse > 0)
            {
                mLog.WarnFormat(
                    "CloseAllConnections: closed {0} connection(s) in use", totalNumInUse);
            }
        }

        static HostConnectionPool GetHostConnectionPool(string url)
        {
            HostConnectionPool pool;

            lock (mSyncLock)
            {
                // The first request for a URL creates its pool and later ones reuse it, so
                // PlasticServer values with the same OriginalUrl share connections; keys use the
                // dictionary's default case-sensitive string comparison.
                if (!mPools.TryGetValue(url, out pool))
                {
                    pool = new HostConnectionPool(url);
                    mPools.Add(url, pool);
                }
            }

            return pool;
        }

        static void ConnectionCollector()
        {
            lock (mCollectorLock)
            {
                LogInit.InitLogForConnectionCollectorThread();

                if (ClientConnectionPoolSetting.IsInTesting)
                    return;

                int timeSinceLastCollect = Environment.TickCount;

                while (mbRunCollectorThread)
                {
                    // Wait releases mCollectorLock and returns after 3000 ms or on a pulse from
                    // Shutdown, and the elapsed-time check keeps an early wakeup from purging; for
                    // example, started at tick 10000 and pulsed at 11200, the elapsed 1200 is
                    // below 3000 so nothing is purged.
                    Monitor.Wait(mCollectorLock, mCollectPeriodMilliSeconds);

                    if ((Environment.TickCount - timeSinceLastCollect) >= 
                        mCollectPeriodMilliSeconds)
                    {
                        if (ClientConnectionPoolSetting.IsInTesting)
                            return;

                        PurgeConnections();
                        timeSinceLastCollect = Environment.TickCount;
                    }
                }
            }
        }

        static void ThrowIfShuttingDown()
        {
            if (!mbIsShutDown)
                return;

            throw new ObjectDisposedException(
                "ClientConnectionPool", "Cannot open new connections during shutdown");
        }

        static Dictionary<string, HostConnectionPool> mPools = 
            new Dictionary<string, HostConnectionPool>();
        static readonly object mSyncLock = new object();
        static readonly object mCollectorLock = new object();

        // configuration values
        //no limit for max number of connections
        static int mMaxOpenConnections = int.MaxValue; 
        //the amount of time a connection will be kept alive and re-used
        static int mKeepAliveSeconds = 30; 

        //how often we wake up and remove unused connections
        const int mCollectPeriodMilliSeconds = 3000;

        static bool mbRunCollectorThread = false;
        static volatile bool mbIsShutDown = false;

        static Thread mPoolThread;

        static ILog mLog = LogManager.GetLogger(
            "ClientConnectionPool");
    }
}
