/*
 * Saves a connection's metadata through the cloud workspace handler, passing the update
 * transaction id, the user and this machine's name. It returns the int the handler gives back,
 * which UvcsDelete stores as the metadata's new Id. The handler is looked up from the service
 * garage on every call.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class UpdateUvcsConnectionMetadata
    {
        internal static int WithTransactionId(
            uint orgId,
            RepId cloudWkRepId,
            Guid uvcsConnectionId,
            UvcsConnectionMetadata metadata,
            Guid updateMetadataTrId,
            SEID user)
        {
            IServerCloudWorkspaceHandler cloudWorkspaceHandler = GetCloudWorkspaceHandler();

            return cloudWorkspaceHandler.UpdateUvcsConnectionMetadata(
                orgId,
                cloudWkRepId,
                uvcsConnectionId,
                metadata,
                updateMetadataTrId,
                user,
                CmEnvironment.MachineName);
        }

        static IServerCloudWorkspaceHandler GetCloudWorkspaceHandler()
        {
            return (IServerCloudWorkspaceHandler)ServiceGarage.Get().FindExternalService("CloudWorkspaceHandler");
        }
    }
}
