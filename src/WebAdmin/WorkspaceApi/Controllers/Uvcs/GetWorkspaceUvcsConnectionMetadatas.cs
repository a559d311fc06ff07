/*
 * Reads the UVCS connections of a cloud workspace and pairs each connection's id and path with its
 * metadata, which is fetched one connection at a time. It also picks which connection covers a
 * given workspace path. The cloud workspace handler is taken from the service garage under
 * "CloudWorkspaceHandler" and cast.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    public static class GetWorkspaceUvcsConnectionMetadatas
    {
        public static List<WorkspaceUvcsConnectionMetadata> Get(
            uint orgId,
            RepId cloudWkRepId,
            SEID user)
        {
            IServerCloudWorkspaceHandler cloudWorkspaceHandler = GetCloudWorkspaceHandler();

            List<UvcsConnectionInfo> uvcsConnections = cloudWorkspaceHandler.GetUvcsConnections(
                orgId, cloudWkRepId, user, CmEnvironment.MachineName);

            // A null list from the handler counts as no connections, so callers always get a list.
            if (uvcsConnections == null)
                return new List<WorkspaceUvcsConnectionMetadata>(0);

            List<WorkspaceUvcsConnectionMetadata> result = new List<WorkspaceUvcsConnectionMetadata>(uvcsConnections.Count);

            foreach (UvcsConnectionInfo uvcsConnection in uvcsConnections)
            {
                result.Add(new WorkspaceUvcsConnectionMetadata(
                    uvcsConnection.Id,
                    uvcsConnection.Path,
                    cloudWorkspaceHandler.GetUvcsConnectionMetadata(
                        orgId, cloudWkRepId, uvcsConnection.Id, user, CmEnvironment.MachineName)));
            }

            return result;
        }

        /// <summary>
        /// Returns the first connection in list order whose path covers cmPath. A "/" connection
        /// matches anything. Otherwise the path must equal the connection path or continue with '/'
        /// right after it. For "/src", both "/src" and "/src/a" match but "/srcx" does not. Returns
        /// null when nothing matches.
        /// </summary>
        internal static WorkspaceUvcsConnectionMetadata ForPath(
            string cmPath,
            List<WorkspaceUvcsConnectionMetadata> uvcsConnections,
            bool bIgnoreCase)
        {
            StringComparison comparisonType = bIgnoreCase ?
                StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

            foreach (WorkspaceUvcsConnectionMetadata uvcsConnection in uvcsConnections)
            {
                if (uvcsConnection.Path == "/")
                    return uvcsConnection;

                if (!cmPath.StartsWith(uvcsConnection.Path, comparisonType))
                    continue;

                if (cmPath.Length == uvcsConnection.Path.Length)
                    return uvcsConnection;

                if (cmPath[uvcsConnection.Path.Length] == '/')
                    return uvcsConnection;
            }

            return null;
        }

        static IServerCloudWorkspaceHandler GetCloudWorkspaceHandler()
        {
            return (IServerCloudWorkspaceHandler)ServiceGarage.Get().FindExternalService("CloudWorkspaceHandler");
        }
    }
}
