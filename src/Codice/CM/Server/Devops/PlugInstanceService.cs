using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

using Codice.LogWrapper;

using Codice.CM.Server.Net;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// PlugInstanceService is an implementation of IDevopsPlugService that manages the lifecycle
    /// of plug instances within the server process. Plugs are initialized per organization and
    /// can be started or stopped on demand. The service uses throttling and HTTP clients to
    /// control plug operations and external connections.
    /// </summary>
    /// <remarks>
    /// This version of the plug system runs plugs inside the same process as the server, that is,
    /// the plug instance is managed within the server process itself, rather than being run as a
    /// separate external process (as with PlugProcessService).
    /// All methods are thread safe.
    /// </remarks>
    internal class PlugInstanceService : IDevopsPlugService
    {
        /// <summary>
        /// Initializes and returns a new <see cref="PlugInstanceService"/> instance for managing
        /// devops plugs within the server process, using the specified directory path, plug
        /// configuration, and operational limits.
        /// </summary>
        /// <param name="devopsPath">The base directory path where plug-related files are stored.</param>
        /// <param name="plugInstances">
        /// Collection of plug instances grouped by organization. Each entry represents an
        /// organization and the specific plugs associated with that organization.
        /// </param>
        /// <param name="plugOperationsThrottle">
        /// The throttle limit for concurrent plug operations, controlling how many plugs can operate simultaneously.
        /// </param>
        /// <param name="allowedInternalNetworks">
        /// Collection of internal networks that plugs are allowed to access for external requests.
        /// </param>
        /// <param name="plugMaxResponseSizeInBytes">
        /// Maximum allowed response size, in bytes, for HTTP responses retrieved by plugs.
        /// </param>
        /// <returns>
        /// An instance of <see cref="PlugInstanceService"/> configured with the provided parameters.
        /// </returns>
        internal static PlugInstanceService Init(
            string devopsPath,
            PlugInstancesPerOrganization plugInstances,
            int plugOperationsThrottle,
            AllowedInternalNetworks allowedInternalNetworks,
            int plugMaxResponseSizeInBytes)
        {
            // The service is built first, so its throttle and HTTP client exist before
            // InitializePlugs needs them. Plugs started at init and later through StartPlug all
            // share them.
            var service = new PlugInstanceService(
                devopsPath,
                plugInstances,
                plugOperationsThrottle,
                allowedInternalNetworks,
                plugMaxResponseSizeInBytes);

            // A plug that fails to build is logged inside StartPlugForOrganization and does not
            // make Init fail.
            InitializePlugs(
                devopsPath,
                plugInstances,
                service.mPlugOperationsDevOpsThrottle,
                service.mPlugHttpClient,
                allowedInternalNetworks);

            return service;
        }

        /// <summary>
        /// Registered plugs keep references to the throttle and client, so they stay registered
        /// while both are disposed.
        /// </summary>
        void IDevopsPlugService.StopService()
        {
            mPlugOperationsDevOpsThrottle.DisposeThrottle();
            mPlugHttpClient.Dispose();
        }

        void IDevopsPlugService.StartPlug(uint orgId, string plugName)
        {
            // Configs are re-read from the organization's directory on every start, so edits made
            // since startup take effect.
            PlugConfig config = FindPlugConfig.Find(
                plugName, PlugConfigStorage.LoadAllPlugs(DevopsOrganizationPath.Get(orgId, mDevopsPath)));

            // Only a missing config throws to the caller. Build and validation failures below are
            // logged, not thrown.
            if (config == null)
            {
                throw new Exception(
                    string.Format(
                        "The plug {0} cannot be started because its configuration cannot be found.",
                        plugName));
            }

            // If the plug fails validation, the caller gets no exception and GetRunningPlugs does
            // not list the plug.
            StartPlugForOrganization(
                orgId,
                config,
                mPlugInstances.GetOrganizationPlugs(orgId),
                mPlugOperationsDevOpsThrottle,
                mPlugHttpClient,
                mAllowedInternalNetworks);
        }

        void IDevopsPlugService.StopPlug(uint orgId, string plugName)
        {
            // This only drops the plug from lookup. Nothing here disposes it.
            mPlugInstances.GetOrganizationPlugs(orgId).UnregisterPlug(plugName);
        }

        /// <summary>
        /// In-process plugs have no process that can exit, so there is nothing to restart.
        /// </summary>
        void IDevopsPlugService.EnsurePlugIsStillRunning(uint orgId, string plugName)
        {
            // Nothing to do
        }

        List<string> IDevopsPlugService.GetRunningPlugs(uint orgId)
        {
            return mPlugInstances.GetOrganizationPlugs(orgId).GetRegisteredPlugs();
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

        /// <summary>
        /// Initializes the plugs.
        /// When no organizations are configured, the plugs stored in the devops path are
        /// initialized for the default organization; otherwise, the plugs of every
        /// organization directory found under the devops path are initialized.
        /// </summary>
        /// <param name="devopsPath">The base directory path where devops data is stored.</param>
        /// <param name="instances">The collection of plug instances.</param>
        static void InitializePlugs(
            string devopsPath,
            PlugInstancesPerOrganization instances,
            DevOpsThrottle plugOperationsDevOpsThrottle,
            HttpClient plugHttpClient,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            // Without organizations, devopsPath itself is read as organization 0. With
            // organizations, each subdirectory is read under its own id.
            if (Organizations.GetIfConfigured() == null)
            {
                // No organizations and no cloud edition
                // all plugs will be stored in constant 0 organization path
                InitializePlugsForOrganization(
                    0,
                    devopsPath,
                    instances,
                    plugOperationsDevOpsThrottle,
                    plugHttpClient,
                    allowedInternalNetworks);
                return;
            }

            string[] orgsLabels = Directory.GetDirectories(devopsPath);
            foreach (string orgLabel in orgsLabels)
            {
                uint orgId = DevopsOrganizationPath.ParseOrgIdFromPath(orgLabel);
                // A parsed id of 0 is skipped. Id 0 is used only when no organizations are
                // configured.
                if (orgId == 0)
                    continue;

                InitializePlugsForOrganization(
                    orgId,
                    orgLabel,
                    instances,
                    plugOperationsDevOpsThrottle,
                    plugHttpClient,
                    allowedInternalNetworks);
            }
        }

        /// <summary>
        /// Starts all plugs of an organization configured to automatically start.
        /// Reads all stored plug configurations and attempts to start plugs marked
        /// for automatic startup. If a plug fails to start, it is logged.
        /// </summary>
        /// <param name="devopsPath">The directory path where the organization devops data is stored.</param>
        /// <param name="plugInstances">The collection of plug instances.</param>
        static void InitializePlugsForOrganization(
            uint orgId,
            string devopsPath,
            PlugInstancesPerOrganization plugInstances,
            DevOpsThrottle plugOperationsDevOpsThrottle,
            HttpClient plugHttpClient,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            List<PlugConfig> plugs = PlugConfigStorage.LoadAllPlugs(devopsPath);
            // Only configs with Start set are built. The rest stay on disk until StartPlug is
            // called.
            if (plugs.Count == 0)
            {
                mLog.Debug("There are no plugs to start.");
                return;
            }

            foreach (PlugConfig config in plugs)
            {
                if (config.Start)
                {
                    StartPlugForOrganization(
                        orgId,
                        config,
                        plugInstances.GetOrganizationPlugs(orgId),
                        plugOperationsDevOpsThrottle,
                        plugHttpClient,
                        allowedInternalNetworks);
                }
            }
        }

        /// <summary>
        /// Builds and registers a plug instance based on its configuration.
        /// If the plug cannot be started, the error is logged.
        /// </summary>
        /// <param name="orgId">The organization id the plug belongs to.</param>
        /// <param name="config">The configuration of the plug.</param>
        /// <param name="plugInstances">The plug instances of the organization.</param>
        static void StartPlugForOrganization(
            uint orgId,
            PlugConfig config,
            PlugInstances plugInstances,
            DevOpsThrottle plugOperationsDevOpsThrottle,
            HttpClient plugHttpClient,
            AllowedInternalNetworks allowedInternalNetworks)
        {
            // Catching everything keeps one bad plug from stopping the rest at init. Only the
            // message is logged at Error; the stack trace goes to Debug.
            try
            {
                plugInstances.BuildAndRegisterPlugInstanceFromConfig(
                    orgId,
                    config,
                    plugOperationsDevOpsThrottle,
                    plugHttpClient,
                    allowedInternalNetworks);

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

        private PlugInstanceService(
            string devopsPath,
            PlugInstancesPerOrganization plugInstances,
            int plugOperationsThrottle,
            AllowedInternalNetworks allowedInternalNetworks,
            int plugMaxResponseSizeInBytes)
        {
            mDevopsPath = devopsPath;
            mPlugInstances = plugInstances;
            // A single throttle serves every organization, so the concurrency limit is
            // server-wide, not per organization.
            mPlugOperationsDevOpsThrottle = new DevOpsThrottle(
                "PlugOperations", plugOperationsThrottle);

            mAllowedInternalNetworks = allowedInternalNetworks;
            // The client is built once with the allowed networks and the response size cap, and
            // every plug shares it.
            mPlugHttpClient = BuildPlugHttpClient.Build(
                allowedInternalNetworks,
                plugMaxResponseSizeInBytes);
        }

        readonly string mDevopsPath;
        readonly PlugInstancesPerOrganization mPlugInstances;
        readonly DevOpsThrottle mPlugOperationsDevOpsThrottle;
        readonly HttpClient mPlugHttpClient;
        readonly AllowedInternalNetworks mAllowedInternalNetworks;

        static readonly ILog mLog = LogManager.GetLogger("Devops");
    }
}
