/*
 * Brings the proxy cache daemon up in a fixed order and takes it down again. The constructor only
 * stores settings. Init starts the connection pool collector, the cache auto-clean task, the
 * CacheHandler stub, the listening servers with their allow list and denied users, the client
 * connection collector and the stats timer, then loads the saved LRU and starts its refresh and
 * save tasks. One ProxyLeastRecentlyUsed instance and one LRU file path are shared by all of
 * these. CleanUp stops the servers and the network before awaiting the three background tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

using PlasticPipe.Client;
using PlasticPipe.PlasticProtocol.Server;
using PlasticPipe.PlasticProtocol.Server.Stubs;
using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.AllowList;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.DenyAccess;
using Codice.LogWrapper;
using System.Threading.Tasks;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// Starts and stops the proxy daemon: cache cleanup, the request handler, the listening
    /// servers, connection collection, stats, and LRU persistence.
    /// </summary>
    internal class CacheSystemRunner : ISystemRunner
    {
        /// <summary>
        /// Only stores its arguments. No thread, task or socket starts until Init runs.
        /// </summary>
        internal CacheSystemRunner(
            string networkFile,
            string dataPath,
            ProxyLeastRecentlyUsed lru,
            long maxCacheSizeInBytes,
            int cacheFreePercentageIfTooBig
            )
        {
            mNetworkFile = networkFile;
            mDataPath = dataPath;
            mLru = lru;
            mMaxCacheSizeInBytes = maxCacheSizeInBytes;
            mCacheFreePercentageIfTooBig = cacheFreePercentageIfTooBig;
        }

        /// <summary>
        /// stopMainLoop reaches the accept loop through AcceptLoopParams. start is a tick count
        /// used only to report the startup time in the log line below.
        /// </summary>
        public void Init(bool bInitInSeparateThread, Action stopMainLoop)
        {
            int start = Environment.TickCount;

            ClientConnectionPool.StartConnectionCollector();

            // The same path is used by auto-clean, the startup load and the periodic save. For a
            // data path of /data it is /data/proxy-lru.dat.
            string lruFilePath = Path.Combine(mDataPath, LRU_FILE);

            // The size limit and free percentage come from the constructor, while the other
            // numbers and time spans are fixed here.
            mAutoCleanCache = AutoCleanCacheContent.StartNew(
                mDataPath,
                mMaxCacheSizeInBytes,
                10,
                mCacheFreePercentageIfTooBig,
                lruFilePath,
                mLru,
                TimeSpan.FromMinutes(10),
                TimeSpan.FromMinutes(10),
                TimeSpan.FromHours(10),
                TimeSpan.FromHours(8),
                null,
                null);

            // The handler needs the LRU and the auto-clean task, so both are created first.
            mCacheHandler = new CacheHandler(
                mDataPath,
                mLru,
                mAutoCleanCache);

            StubList stubList = new StubList();
            // Requests for the "CacheHandler" service reach mCacheHandler through this stub list,
            // which is then handed to the listening servers.
            stubList.RegisterHandler("CacheHandler",
                mCacheHandler,
                new PlasticPipeGetOrganizationId(Organizations.GetIfConfigured()));

            // With no organization configured the server config folder is used, and otherwise the
            // cloud one. Both the allow list rules and deniedusers.conf are read from the chosen
            // folder.
            string configFolder = Organizations.GetIfConfigured() == null ? ServerPath.GetConfigFolder() : CloudConfigFolder.GetCloudConfigFolder();
            StoreNetworkAllowList networkAllowListStorage = new StoreNetworkAllowList(configFolder, Organizations.GetIfConfigured(), LockPerOrganization.Build("networkallowlistrules"));
            // The storage is registered with the service before the allow list and the servers
            // that use it are built.
            StoreNetworkAllowListService.Initialize(networkAllowListStorage);
            NetworkAllowList networkAllowList = new NetworkAllowList(
                Organizations.GetIfConfigured(), networkAllowListStorage,
                60);

            DenyAccessToUser deniedUsers = new DenyAccessToUser(
                Path.Combine(configFolder, "deniedusers.conf"),
                60);

            AcceptLoopParams acceptLoopParams = new AcceptLoopParams(stopMainLoop);

            // From this point, the servers accept requests, before the saved LRU is loaded further
            // down.
            mSocketBasedServers = StartPlasticProtocolServer.Start(
                stubList, mNetworkFile,
                ServerConf.Get().Port,
                ServerConf.Get().SslPort,
                ServerConf.Get().UdtPort,
                ServerConf.Get().SudtPort,
                networkAllowList, deniedUsers, acceptLoopParams);

            AuthPerCall.DisableAuthPerCall();

            // Collector timeouts come from the server configuration. The same values are logged
            // right after the collector starts.
            ConnectionCollectorSettings connectionCollectorSettings =
                ServerConf.Get().GetConnectionCollectorSettings();

            TimeSpan connectionAbandonedTimeout =
                ServerConf.Get().GetConnectionCollectorConnectionAbandonedTimeout();

            ConnectionFromClientList.StartCollector(
                connectionCollectorSettings.ConnectionWaitingInBeginReceiveTimeoutMsec,
                connectionCollectorSettings.ConnectionProcessingSslAuthTimeoutMsec,
                connectionCollectorSettings.ConnectionUnusedTimeoutMsec,
                connectionAbandonedTimeout,
                connectionCollectorSettings.ConnectionCollectorFrequencyMsec);

            mLog.InfoFormat(
                "Connection collector enabled. Connections will be closed after timeouts. " +
                "WaititingInBeginReceiveTimeoutMsec: {0}, " +
                "ProcessingSslAuthTimeoutMsec: {1}, UnusedTimeoutMsec: {2}, " +
                "AbandonedTimeout: {3}, " +
                "CollectionFrequency: {4}", connectionCollectorSettings.
                    ConnectionWaitingInBeginReceiveTimeoutMsec,
                connectionCollectorSettings.ConnectionProcessingSslAuthTimeoutMsec,
                connectionCollectorSettings.ConnectionUnusedTimeoutMsec,
                connectionAbandonedTimeout,
                connectionCollectorSettings.ConnectionCollectorFrequencyMsec);

            string msg = string.Format(
                "plasticcached daemon up. {0} {1} ms startup time. Data path: {2}",
                Assembly.GetExecutingAssembly().GetName().Version,
                Environment.TickCount - start,
                mDataPath);
            mLog.Info(msg);

            // The startup line goes to the console as well as to the log.
            Console.WriteLine(msg);

            var activity = new ServerStatsActivity();

            // Stats start immediately and repeat every 30 seconds. Exceptions are caught because
            // an unhandled exception in a Timer callback terminates the process.
            mPrintServerStatusTimer = new Timer((e) =>
            {
                try
                {
                    ((IScheduledActivity)activity).Execute(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("Error printing stats: {0}", ex.Message);
                }
            },
                null,
                TimeSpan.Zero, // due time
                TimeSpan.FromSeconds(30)); // interval
            
            // The saved LRU file is loaded before the periodic disk refresh and the periodic save
            // start.
            StoreProxyLeastRecentlyUsed.FromDisk(lruFilePath, mLru);
            // Refresh and save start only after FromDisk returns, so neither works on an LRU that
            // is still empty from startup.
            mAutoRefreshLru = AutoRefreshProxyLeastRecentlyUsedFromDisk.StartNew(
                mDataPath, mLru, TimeSpan.FromHours(8));

            mAutoSaveLru = AutoSaveStoreProxyLeastRecentlyUsed.StartNew(
                lruFilePath, mLru, TimeSpan.FromMinutes(3), null, null);
        }

        /// <summary>
        /// Listening servers stop first so no new requests arrive. Then the background tasks are
        /// awaited, and the stats timer is disposed last.
        /// </summary>
        void ISystemRunner.CleanUp()
        {
            // Each listener stops before the client connection collector and the network shut
            // down, so no new connection is accepted while they stop.
            foreach (var server in mSocketBasedServers)
            {
                server.Server.Stop();
            }

            ConnectionFromClientList.StopCollector();
            ShutdownNetwork();
            Task[] tasks = new Task[] {
                mAutoSaveLru.StopAsync(),
                mAutoRefreshLru.StopAsync(),
                mAutoCleanCache.StopAsync()
            };
            // Blocks until all three stop. GetResult rethrows the first exception unwrapped
            // instead of an AggregateException.
            Task.WhenAll(tasks).GetAwaiter().GetResult();
            // Runs only after Task.WhenAll completes. If a task throws, GetResult rethrows and the
            // timer is left running.
            mPrintServerStatusTimer.Dispose();
        }

        /// <summary>
        /// Called once every listening server has stopped.
        /// </summary>
        static void ShutdownNetwork()
        {
            mLog.Info("Going to stop network");

            NetworkControl.StopNetwork();
        }

        string mNetworkFile;
        string mDataPath;

        long mMaxCacheSizeInBytes;
        int mCacheFreePercentageIfTooBig;

        /// <summary>
        /// Shared with the handler, auto-clean, disk refresh and save tasks. FromDisk fills this
        /// same instance.
        /// </summary>
        ProxyLeastRecentlyUsed mLru;
        CacheHandler mCacheHandler;

        /// <summary>
        /// Set in Init. CleanUp disposes the timer and stops and awaits the three tasks.
        /// </summary>
        Timer mPrintServerStatusTimer;
        AutoRefreshProxyLeastRecentlyUsedFromDisk mAutoRefreshLru;
        AutoSaveStoreProxyLeastRecentlyUsed mAutoSaveLru;
        AutoCleanCacheContent mAutoCleanCache;
        /// <summary>
        /// Starts empty and is replaced in Init by the list that StartPlasticProtocolServer.Start
        /// returns.
        /// </summary>
        List<RunningSocketBasedServer> mSocketBasedServers = new List<RunningSocketBasedServer>();

        static readonly ILog mLog = LogManager.GetLogger("Daemon");

        /// <summary>
        /// File name combined with mDataPath in Init.
        /// </summary>
        const string LRU_FILE = "proxy-lru.dat";
    }
}
