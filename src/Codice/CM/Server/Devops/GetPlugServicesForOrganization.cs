/*
 * Builds per-organization plug services for issue trackers, notifiers and continuous integration,
 * in two variants. ForProcess takes the organization's plugs from a single registry and gives each
 * service a client process restarter as well. ForInstanceWithExternalPlugs combines the
 * organization's plug instances with externally registered plugs and passes no restarter. Each
 * call constructs a new service object for the given orgId. The factories keep only the
 * dependencies given at construction and pass them unchanged to every service they build.
 */
using Codice.CM.Server.WebSockets;
using WebAdmin.WebApi;

namespace Codice.CM.Server.Devops
{
    class GetPlugServicesForOrganization
    {
        /// <summary>
        /// Variant where all plugs come from one per-organization registry; every service it builds
        /// gets that organization's plugs plus the restarter, the request/response channel and the
        /// web socket server.
        /// </summary>
        internal class ForProcess : IGetPlugServicesForOrganization
        {
            private readonly PlugsRegistryPerOrganization mPlugs;
            private readonly ClientProcessRestarter mClientProcessRestarter;
            private readonly RequestResponse mRequestResponse;
            private readonly PlasticWebSocketServer mWebSocketServer;

            internal ForProcess(
                PlugsRegistryPerOrganization plugs,
                ClientProcessRestarter clientProcessRestarter,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                mPlugs = plugs;
                mClientProcessRestarter = clientProcessRestarter;
                mRequestResponse = requestResponse;
                mWebSocketServer = webSocketServer;
            }

            /// <summary>
            /// The registry is queried on each call and nothing is cached here, so each returned
            /// service gets the plugs the registry gives for orgId at that moment.
            /// </summary>
            IIssueTrackerPlugService IGetPlugServicesForOrganization.GetIssueTrackerPlugServiceForOrganization(uint orgId)
            {
                return new IssueTrackerPlugService.ForProcess(
                    mPlugs.GetPlugsPerOrganization(orgId),
                    mClientProcessRestarter,
                    mRequestResponse,
                    mWebSocketServer);
            }

            /// <summary>
            /// Same construction as the issue tracker case, using the same registry lookup and
            /// shared dependencies, but producing a notifier service.
            /// </summary>
            INotifierPlugService IGetPlugServicesForOrganization.GetNotifierPlugServiceForOrganization(uint orgId)
            {
                return new NotifierPlugService.ForProcess(
                    mPlugs.GetPlugsPerOrganization(orgId),
                    mClientProcessRestarter,
                    mRequestResponse,
                    mWebSocketServer);
            }

            /// <summary>
            /// Same construction again for continuous integration; the three getters differ only in
            /// the service type they create.
            /// </summary>
            IContinuousIntegrationPlugService IGetPlugServicesForOrganization.GetContinuousIntegrationPlugServiceForOrganization(uint orgId)
            {
                return new ContinuousIntegrationPlugService.ForProcess(
                    mPlugs.GetPlugsPerOrganization(orgId),
                    mClientProcessRestarter,
                    mRequestResponse,
                    mWebSocketServer);
            }
        }

        /// <summary>
        /// Variant with two plug sources per organization, plug instances and externally registered
        /// plugs; unlike ForProcess, it gives the services no process restarter.
        /// </summary>
        internal class ForInstanceWithExternalPlugs : IGetPlugServicesForOrganization
        {
            private readonly PlugInstancesPerOrganization mPlugInstances;
            private readonly PlugsRegistryPerOrganization mExternalPlugs;

            private readonly RequestResponse mRequestResponse;
            private readonly PlasticWebSocketServer mWebSocketServer;

            internal ForInstanceWithExternalPlugs(
                PlugInstancesPerOrganization plugInstances,
                PlugsRegistryPerOrganization externalPlugs,
                RequestResponse requestResponse,
                PlasticWebSocketServer webSocketServer)
            {
                mPlugInstances = plugInstances;
                mExternalPlugs = externalPlugs;
                mRequestResponse = requestResponse;
                mWebSocketServer = webSocketServer;
            }

            IIssueTrackerPlugService IGetPlugServicesForOrganization.GetIssueTrackerPlugServiceForOrganization(uint orgId)
            {
                // Both sources are resolved for the same orgId on every call; the service receives
                // the instance plugs and the external plugs side by side.
                PlugsRegistryPerOrganization.Plugs externalPlugs = mExternalPlugs.GetPlugsPerOrganization(orgId);

                return new IssueTrackerPlugService.ForInstanceWithExternalPlugs(
                    mPlugInstances.GetOrganizationPlugs(orgId),
                    externalPlugs,
                    mRequestResponse,
                    mWebSocketServer);
            }

            /// <summary>
            /// Same two lookups as the issue tracker getter, feeding a notifier service instead.
            /// </summary>
            INotifierPlugService IGetPlugServicesForOrganization.GetNotifierPlugServiceForOrganization(uint orgId)
            {
                PlugsRegistryPerOrganization.Plugs externalPlugs = mExternalPlugs.GetPlugsPerOrganization(orgId);

                return new NotifierPlugService.ForInstanceWithExternalPlugs(
                    mPlugInstances.GetOrganizationPlugs(orgId),
                    externalPlugs,
                    mRequestResponse,
                    mWebSocketServer);
            }

            /// <summary>
            /// Same two lookups, feeding a continuous integration service.
            /// </summary>
            IContinuousIntegrationPlugService IGetPlugServicesForOrganization.GetContinuousIntegrationPlugServiceForOrganization(uint orgId)
            {
                PlugsRegistryPerOrganization.Plugs externalPlugs = mExternalPlugs.GetPlugsPerOrganization(orgId);

                return new ContinuousIntegrationPlugService.ForInstanceWithExternalPlugs(
                    mPlugInstances.GetOrganizationPlugs(orgId),
                    externalPlugs,
                    mRequestResponse,
                    mWebSocketServer);
            }
        }
    }

}
