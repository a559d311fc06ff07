using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Provides methods for starting plugin processes and monitoring their state.
    /// </summary>
    internal class PlugProcessService : IDevopsPlugService
    {
        /// <summary>
        /// Initializes and returns a new <see cref="PlugProcessService"/> instance for managing
        /// plugin processes within the DevOps plugin ecosystem.
        /// </summary>
        /// <param name="devopsPath">The base directory path where plugin-related files are stored.</param>
        /// <param name="webSocketServer">The WebSocket server address used for plugin communication.</param>
        /// <returns>
        /// An instance of <see cref="PlugProcessService"/> configured with the provided paths and settings.
        /// </returns>
        internal static PlugProcessService Init(string devopsPath, string webSocketServer)
        {
            // TryStartPlugs runs before the instance is returned, so no lock is needed yet.
            var service = new PlugProcessService(devopsPath, webSocketServer);
            service.mRunningPlugs = TryStartPlugs(devopsPath, webSocketServer);

            return service;
        }

        void IDevopsPlugService.StopService()
        {
            List<DevOpsProcess.Info> plugsToStop;

            // mRunningPlugs is swapped to null under the lock and the processes are stopped
            // outside it, so slow stops do not block other callers. A second StopService returns
            // at once.
            lock (mSyncLock)
            {
                if (mRunningPlugs == null)
                    return;

                plugsToStop = mRunningPlugs;
                mRunningPlugs = null;
            }

            TryStopPlugs(plugsToStop, mDevopsPath);
        }

        void IDevopsPlugService.StartPlug(uint orgId, string plugName)
        {
            // The config and definition are read from disk on each call. A missing config or
            // definition throws before the lock is taken.
            PlugConfig config = FindPlugConfig.Find(plugName, PlugConfigStorage.LoadAllPlugs(mDevopsPath));

            if (config == null)
            {
                throw new Exception(
                    string.Format("The plug {0} cannot be started because its configuration cannot be found.", plugName));
            }

            PlugDefinition definition = FindPlugDefinition.Find(
                config.Plug,
                PlugDefinitionStorage.LoadAllPlugs(mDevopsPath));

            if (definition == null)
            {
                throw new Exception(
                    string.Format("The plug {0} cannot be started because its definition ({1}) cannot be found.",
                        plugName, config.Plug));
            }

            lock (mSyncLock)
            {
                // Once StopService has run, a start request is silently ignored.
                if (mRunningPlugs == null)
                    return;

                // Names are compared ignoring case, so "MyPlug" and "myplug" are the same process.
                DevOpsProcess.Info process = FindPlugProcess(plugName, mRunningPlugs);
                if (process == null)
                {
                    mRunningPlugs.Add(StartPlugProcess(
                        config, definition, mDevopsPath, mWebSocketServer));
                    return;
                }

                // A live process is left alone, so starting a running plug does nothing and does
                // not pick up config changes.
                if (!process.Process.HasExited)
                    return;

                // An exited process is stopped and replaced by a new one under the same name.
                mRunningPlugs.Remove(process);
                DevOpsProcess.Stop(mDevopsPath, process);
                mRunningPlugs.Add(StartPlugProcess(
                    config, definition, mDevopsPath, mWebSocketServer));
            }
        }

        void IDevopsPlugService.StopPlug(uint orgId, string plugName)
        {
            DevOpsProcess.Info plugProcess = null;
            lock (mSyncLock)
            {
                if (mRunningPlugs == null)
                    return;

                plugProcess = FindPlugProcess(plugName, mRunningPlugs);
                if (plugProcess == null)
                    return;

                mRunningPlugs.Remove(plugProcess);
                // Unlike StopService, this stop runs while holding the lock.
                DevOpsProcess.Stop(mDevopsPath, plugProcess);
            }
        }


        void IDevopsPlugService.EnsurePlugIsStillRunning(uint orgId, string plugName)
        {
            lock (mSyncLock)
            {
                if (mRunningPlugs == null)
                    return;

                DevOpsProcess.Info plugProcess = FindPlugProcess(plugName, mRunningPlugs);
                if (plugProcess == null)
                    return;

                if (!plugProcess.Process.HasExited)
                    return;

                // Forcing a restart but not making the stop wait too much
                // threads are waiting for it with this lock
                if (DevOpsProcess.Restart(plugProcess, mDevopsPath))
                    return;

                // When the restart fails, the entry is dropped, so later calls do not retry it.
                // StartPlug can start it again.
                mRunningPlugs.Remove(plugProcess);
                DevOpsProcess.Stop(mDevopsPath, plugProcess);
            }
        }

        static DevOpsProcess.Info FindPlugProcess(
            string plugName, List<DevOpsProcess.Info> plugs)
        {
            foreach (DevOpsProcess.Info process in plugs)
            {
                if (process.Name.Equals(plugName, StringComparison.OrdinalIgnoreCase))
                    return process;
            }

            return null;
        }

        static void TryStopPlugs(List<DevOpsProcess.Info> plugsToStop, string devopsPath)
        {
            foreach (DevOpsProcess.Info plugToStop in plugsToStop)
            {
                try
                {
                    // Each stop is guarded, so one failure does not leave the remaining plugs
                    // running.
                    DevOpsProcess.Stop(devopsPath, plugToStop);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The plug '{0}' cannot be stopped. Error: {1}",
                        plugToStop.Name, ex.Message);
                    mLog.Debug(ex.StackTrace);
                }
            }
        }

        List<string> IDevopsPlugService.GetRunningPlugs(uint orgId)
        {
            lock (mSyncLock)
            {
                if (mRunningPlugs == null)
                    return new List<string>(0);

                List<string> result = new List<string>(mRunningPlugs.Count);
                foreach (DevOpsProcess.Info process in mRunningPlugs)
                {
                    // Exited processes are left out of the result, though they stay in
                    // mRunningPlugs until restarted or removed.
                    if (process.Process.HasExited)
                        continue;

                    result.Add(process.Name);
                }

                return result;
            }
        }

        /// <summary>
        /// Starts all plugin processes configured to automatically start.
        /// Reads all stored plug configurations and attempts to start plugs marked
        /// for automatic startup. If a plug fails to start, it is logged and
        /// excluded from the returned list. Started processes that die are then
        /// retried after a grace period.
        /// </summary>
        /// <param name="devopsPath">The base directory path where devops data is stored.</param>
        /// <param name="webServer">The web server address used by plugins for communication.</param>
        static List<DevOpsProcess.Info> TryStartPlugs(
            string devopsPath,
            string webServer)
        {
            List<PlugConfig> plugs = PlugConfigStorage.LoadAllPlugs(devopsPath);
            if (plugs.Count == 0)
            {
                mLog.Debug("There are no plugs to start.");
                return new List<DevOpsProcess.Info>(0);
            }

            List<PlugDefinition> definitions = PlugDefinitionStorage.LoadAllPlugs(devopsPath);

            List<DevOpsProcess.Info> plugProcesses =
                new List<DevOpsProcess.Info>(plugs.Count);

            foreach (PlugConfig config in plugs)
            {
                if (config.Start)
                {
                    // The definition is matched by config.Plug. A missing definition is logged and
                    // that plug is skipped.
                    PlugDefinition definition = FindPlugDefinition.Find(config.Plug, definitions);
                    if (definition == null)
                    {
                        mLog.ErrorFormat(
                            "The plug {0} cannot be started because it's not available",
                            config.Name);
                        continue;
                    }

                    try
                    {
                        // A start failure is logged and the plug is left out of the returned list.
                        plugProcesses.Add(StartPlugProcess(
                            config, definition, devopsPath, webServer));
                        mLog.DebugFormat("Plug '{0}' started", config.Name);
                    }
                    catch (Exception ex)
                    {
                        mLog.ErrorFormat(
                            "The plug '{0}' cannot be started. Error: {1}",
                            config.Name, ex.Message);
                        mLog.Debug(ex.StackTrace);
                    }
                }
            }

            if (plugProcesses.Count == 0)
                return plugProcesses;

            // This runs only once every configured plug has had a start attempt, and only if at
            // least one process started.
            DevOpsProcess.RetryRestartDiedProcessesAfterGracePeriod(
                plugProcesses, devopsPath, DevOpsProcess.MAX_RETRY_ATTEMPTS, DevOpsProcess.GRACE_PERIOD_MILLIS);

            return plugProcesses;
        }

        /// <summary>
        /// Starts a plugin process based on its configuration and definition.
        /// </summary>
        /// <param name="config">The configuration of the plugin, including its name, path, and start behavior.</param>
        /// <param name="definition">The plugin's definition containing its executable command.</param>
        /// <param name="devopsPath">The base directory path where devops data is stored.</param>
        /// <param name="webSocketServer">The WebSocket server address used for plugin communication.</param>
        /// <returns>
        /// The information of the started plug process.
        /// </returns>
        static DevOpsProcess.Info StartPlugProcess(
            PlugConfig config,
            PlugDefinition definition,
            string devopsPath,
            string webSocketServer)
        {
            // GetFileName and GetArguments resolve built-in paths against the same devopsPath, and
            // config.Configuration goes to the process unchanged.
            return DevOpsProcess.Start(
                devopsPath,
                config.Name,
                PlugProcessCommand.GetFileName(devopsPath, definition.Command),
                PlugProcessCommand.GetArguments(
                    devopsPath,
                    definition.Command,
                    config.Name,
                    config.ApiKey,
                    webSocketServer),
                config.Configuration);
        }

        private PlugProcessService(string devopsPath, string webSocketServer)
        {
            mDevopsPath = devopsPath;
            mWebSocketServer = webSocketServer;
        }

        object mSyncLock = new object();
        List<DevOpsProcess.Info> mRunningPlugs;
        readonly string mDevopsPath;
        readonly string mWebSocketServer;

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
