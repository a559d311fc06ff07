/*
 * Starts, stops and restarts mergebot child processes for one devops storage path, and keeps the
 * list of processes it launched. Init builds the service and launches every stored configuration
 * whose Start flag is set. Each later start request loads the configuration and its definition
 * from storage by name and launches the process through DevOpsProcess. Access to mRunningMergebots
 * happens under mSyncLock. StopService sets that list to null, after which start, ensure-running
 * and listing requests return without effect. Names are matched without regard to case.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

namespace Codice.CM.Server.Devops
{
    internal class MergebotProcessService : IDevopsMergebotService
    {
        /// <summary>
        /// The constructor stores only the paths. TryStartMergebots always returns a list, never
        /// null, and fills mRunningMergebots before the service is handed out, so a null list later
        /// means StopService has run.
        /// </summary>
        internal static MergebotProcessService Init(
            string devopsPath,
            string webSocketServer,
            string apiServer)
        {
            MergebotProcessService service = new MergebotProcessService(
                    devopsPath, webSocketServer, apiServer);

            service.mRunningMergebots = TryStartMergebots(
                devopsPath, webSocketServer, apiServer);

            return service;
        }

        void IDevopsMergebotService.StopService()
        {
            List<DevOpsProcess.Info> mergebotsToStop;
            // The list is swapped for null under the lock, so a second call returns early. The
            // processes are then stopped outside the lock, which keeps other requests from waiting
            // on the shutdown.
            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return;

                mergebotsToStop = mRunningMergebots;
                mRunningMergebots = null;
            }
            TryStopMergebots(mergebotsToStop, mDevopsPath);
        }

        /// <summary>
        /// Configuration and definition are read from storage before the lock is taken, and the
        /// method throws if either is missing. Under the lock it does nothing after StopService,
        /// adds a process when none with that name is tracked, leaves a live one alone, and
        /// replaces an exited one with a freshly started process.
        /// </summary>
        void IDevopsMergebotService.StartMergebot(
            uint orgId, string orgName, string name)
        {
            MergebotConfig config = FindMergebotConfig.Find(
                name, MergebotConfigStorage.LoadAllMergebots(mDevopsPath));

            if (config == null)
                throw new Exception(string.Format(
                    "The mergebot {0} cannot be started because its configuration " +
                    "cannot be found.", name));

            PlugDefinition definition = FindMergebotDefinition.Find(
                config.Type, MergebotDefinitionStorage.LoadAllMergebots(mDevopsPath));

            if (definition == null)
                throw new Exception(string.Format(
                    "The mergebot {0} cannot be started because its definition ({1}) " +
                    "cannot be found.", name, config.Type));

            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return;

                DevOpsProcess.Info mergebot = FindMergebotProcess(name, mRunningMergebots);
                if (mergebot == null)
                {
                    mRunningMergebots.Add(StartMergebotProcess(
                        config, definition, mDevopsPath, mWebSocketServer, mApiServer));
                    return;
                }

                if (!mergebot.Process.HasExited)
                    return;

                //Was running in the past but it has died
                mRunningMergebots.Remove(mergebot);
                DevOpsProcess.Stop(mDevopsPath, mergebot);
                mRunningMergebots.Add(StartMergebotProcess(
                    config, definition, mDevopsPath, mWebSocketServer, mApiServer));
            }
        }

        /// <summary>
        /// An unknown name is ignored. Unlike StopService, this removes the entry and stops its
        /// process while still holding the lock.
        /// </summary>
        void IDevopsMergebotService.StopMergebot(
            uint orgId, string name)
        {
            DevOpsProcess.Info mergebot = null;
            lock (mSyncLock)
            {
                mergebot = FindMergebotProcess(name, mRunningMergebots);
                if (mergebot == null)
                    return;

                mRunningMergebots.Remove(mergebot);
                DevOpsProcess.Stop(mDevopsPath, mergebot);
            }
        }

        /// <summary>
        /// Acts only on a tracked mergebot whose process has exited. It first asks
        /// DevOpsProcess.Restart to bring it back. Only if that returns false does it drop the
        /// entry and stop it, so a later StartMergebot finds no entry and starts a fresh process.
        /// </summary>
        void IDevopsMergebotService.EnsureMergebotIsStillRunning(
            uint orgId, string name)
        {
            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return;

                DevOpsProcess.Info mergebot = FindMergebotProcess(name, mRunningMergebots);
                if (mergebot == null)
                    return;

                if (!mergebot.Process.HasExited)
                    return;

                if (DevOpsProcess.Restart(mergebot, mDevopsPath))
                    return;

                //Was running in the past but it has died
                mRunningMergebots.Remove(mergebot);
                DevOpsProcess.Stop(mDevopsPath, mergebot);
            }
        }

        /// <summary>
        /// Exited entries stay in the list but are skipped, so only live processes are named; after
        /// StopService an empty list is returned. The copy is built under the lock, so callers get
        /// a snapshot that later list changes do not affect.
        /// </summary>
        List<string> IDevopsMergebotService.GetRunningMergebots(uint orgId)
        {
            lock (mSyncLock)
            {
                if (mRunningMergebots == null)
                    return new List<string>(0);

                List<string> runningPlugs = new List<string>(
                    mRunningMergebots.Count);
                foreach (DevOpsProcess.Info mergebot in mRunningMergebots)
                {
                    if (mergebot.Process.HasExited)
                        continue;

                    runningPlugs.Add(mergebot.Name);
                }

                return runningPlugs;
            }
        }

        /// <summary>
        /// Renaming is delegated to UpdateRepositoryNameForMergebots on the stored configurations;
        /// the running processes and the in-memory list are not touched here.
        /// </summary>
        void IDevopsMergebotService.UpdateRepositoryName(
            uint orgId, string oldName, string newName)
        {
            UpdateRepositoryNameForMergebots.Update(oldName, newName, mDevopsPath);
        }

        #region private Plug Management Methods...

        /// <summary>
        /// Linear search by ordinal case-insensitive name that returns the first match or null. For
        /// example, "MyBot" finds a process named "mybot".
        /// </summary>
        private static DevOpsProcess.Info FindMergebotProcess(
            string name, List<DevOpsProcess.Info> mergebots)
        {
            foreach (DevOpsProcess.Info mergebot in mergebots)
            {
                if (mergebot.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return mergebot;
            }
            return null;
        }

        /// <summary>
        /// Each stop is wrapped separately, so a failure is logged with its message and stack trace
        /// and the remaining mergebots are still stopped.
        /// </summary>
        private static void TryStopMergebots(
            List<DevOpsProcess.Info> mergebotsToStop, string devopsPath)
        {
            foreach (DevOpsProcess.Info mergebot in mergebotsToStop)
            {
                try
                {
                    DevOpsProcess.Stop(devopsPath, mergebot);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The mergebot '{0}' cannot be stopped. Error: {1}",
                        mergebot.Name, ex.Message);
                    mLog.Debug(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Skips configurations with Start false, and those whose Type has no matching definition.
        /// It starts the rest one by one, logging and skipping any that throw, so one bad mergebot
        /// does not keep the others from starting.
        /// </summary>
        private static List<DevOpsProcess.Info> TryStartMergebots(
            string devopsPath, string webServer, string apiServer)
        {
            List<MergebotConfig> mergebotsToStart = MergebotConfigStorage.LoadAllMergebots(
                devopsPath);

            // With no configurations the method returns early, and the definitions are never
            // loaded.
            if (mergebotsToStart.Count == 0)
            {
                mLog.Debug("There are no mergebots to start.");
                return new List<DevOpsProcess.Info>(0);
            }

            List<PlugDefinition> availableMergebots = MergebotDefinitionStorage.LoadAllMergebots(
                devopsPath);

            // The capacity is the configuration count, which is the most processes this loop can
            // add.
            List<DevOpsProcess.Info> runningMergebots =
                new List<DevOpsProcess.Info>(mergebotsToStart.Count);

            foreach (MergebotConfig config in mergebotsToStart)
            {
                if (!config.Start)
                    continue;

                PlugDefinition definition = FindMergebotDefinition.Find(
                    config.Type, availableMergebots);
                if (definition == null)
                {
                    mLog.ErrorFormat(
                        "The mergebot {0} cannot be started because it's not available",
                        config.Name);
                    continue;
                }

                try
                {
                    runningMergebots.Add(StartMergebotProcess(
                        config, definition, devopsPath, webServer, apiServer));

                    mLog.DebugFormat("Mergebot '{0}' started", config.Name);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("The mergebot '{0}' cannot be started. Error: {1}",
                        config.Name, ex.Message);
                    mLog.Debug(ex.StackTrace);
                }
            }

            // When nothing started there is nothing to watch, so the grace-period retry is
            // skipped.
            if (runningMergebots.Count == 0)
                return runningMergebots;

            DevOpsProcess.RetryRestartDiedProcessesAfterGracePeriod(
                runningMergebots,
                devopsPath,
                mNumberOfAttemptsToCheckIfMergebotIsAlive,
                mWaitTimeToCheckIfMergebotIsAliveInMilliseconds);

            return runningMergebots;
        }

        /// <summary>
        /// The definition's Command is split by MergebotProcessCommand into executable and
        /// arguments; the arguments also carry the mergebot name, API key and both server
        /// addresses. config.Configuration is handed unchanged to DevOpsProcess.Start.
        /// </summary>
        private static DevOpsProcess.Info StartMergebotProcess(
            MergebotConfig config,
            PlugDefinition definition,
            string devopsPath,
            string webSocketServer,
            string apiServer)
        {
            return DevOpsProcess.Start(
                devopsPath,
                config.Name,
                MergebotProcessCommand.GetFileName(devopsPath, definition.Command),
                MergebotProcessCommand.GetArguments(
                    devopsPath,
                    definition.Command,
                    config.Name,
                    config.ApiKey,
                    webSocketServer,
                    apiServer),
                config.Configuration);
        }

        #endregion

        private MergebotProcessService(
            string devopsPath,
            string webSocketServer,
            string apiServer)
        {
            mDevopsPath = devopsPath;
            mWebSocketServer = webSocketServer;
            mApiServer = apiServer;
        }

        object mSyncLock = new object();
        /// <summary>
        /// Tracked processes, including ones that have exited since. The list becomes null once
        /// StopService runs.
        /// </summary>
        List<DevOpsProcess.Info> mRunningMergebots;

        readonly string mDevopsPath;
        readonly string mWebSocketServer;
        readonly string mApiServer;

        /// <summary>
        /// Passed to RetryRestartDiedProcessesAfterGracePeriod after startup as its attempt count
        /// and its wait in milliseconds.
        /// </summary>
        const int mNumberOfAttemptsToCheckIfMergebotIsAlive = 3;
        const int mWaitTimeToCheckIfMergebotIsAliveInMilliseconds = 750;

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
