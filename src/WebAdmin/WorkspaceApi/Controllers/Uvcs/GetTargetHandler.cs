/*
 * Hands out the server-side handler interfaces for a server, each by its service name, through one
 * generic helper. That helper asks the service locator for a local or remote instance, using the
 * shared service garage. Only the item handler overload exposes whether the instance is remote;
 * every other accessor discards that flag.
 */
using Codice.CM.Interfaces;
using Codice.CM.Server;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetTargetHandler
    {
        internal static IRepositoryHandler GetRepositoryHandler(string server)
        {
            return Get<IRepositoryHandler>(server, "RepositoryHandler", out bool _);
        }

        internal static IAttributeHandler GetAttributeHandler(string server)
        {
            return Get<IAttributeHandler>(server, "AttributeHandler", out bool _);
        }

        internal static IBranchHandler GetBranchHandler(string server)
        {
            return Get<IBranchHandler>(server, "BranchHandler", out bool _);
        }

        internal static IMarkerHandler GetMarkerHandler(string server)
        {
            return Get<IMarkerHandler>(server, "MarkerHandler", out bool _);
        }

        internal static IItemHandler GetItemHandler(string server)
        {
            // Delegates to the overload below and drops the remote flag.
            return GetItemHandler(server, out bool _);
        }

        internal static IItemHandler GetItemHandler(string server, out bool bIsRemote)
        {
            return Get<IItemHandler>(server, "ItemHandler", out bIsRemote);
        }

        internal static ILockHandler GetLockHandler(string server)
        {
            return Get<ILockHandler>(server, "LockHandler", out bool _);
        }

        internal static ISecurityHandler GetSecurityHandler(string server)
        {
            return Get<ISecurityHandler>(server, "SecurityHandler", out bool _);
        }

        internal static ITriggerHandler GetTriggerHandler(string server)
        {
            return Get<ITriggerHandler>(server, "TriggerHandler", out bool _);
        }

        /// <summary>
        /// The server string and service name go straight to the locator together with the garage
        /// from ServiceGarage.Get(). bIsRemote is whatever the locator reports.
        /// </summary>
        static T Get<T>(
            string server,
            string serviceName,
            out bool bIsRemote)
            where T : class
        {
            return ServiceLocator.GetServiceLocallyOrRemotely<T>(
                server,
                serviceName,
                ServiceGarage.Get(),
                out bIsRemote);
        }
    }
}
