/*
 * Builds the version snapshot of a workspace repository inside an organization-scoped
 * authenticated call. Get resolves the organization id and machine name, then hands
 * GetWorkspaceVersion to AuthenticatedCall.RunForOrganization, which runs it for the given user
 * and method call. GetWorkspaceVersion reads the newest changeset through the item handler
 * service, the last trees-security change time through SecurityManager, and the connection list
 * through the cloud workspace handler, then resolves each connection target's head changeset. Both
 * handlers are looked up by name from ServiceGarage on every use.
 */
#nullable enable

using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Uvcs.Update;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class WorkspaceVersion
    {
        public static WorkspaceVersionResponse Get(
            string organization,
            RepId repId,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // Resolved before the authenticated call, so a failure here surfaces before
            // RunForOrganization runs the lambda.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                    organization);

            // Every read inside the lambda uses this implicit transaction constant; no transaction
            // is opened here.
            Guid trId = Constants.IMPLICIT_TRANSACTION;
            string clientMachine = CmEnvironment.MachineName;

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () =>
                {
                    return GetWorkspaceVersion(orgId, repId, trId, user, clientMachine);
                });
        }

        private static WorkspaceVersionResponse GetWorkspaceVersion(
            uint orgId,
            RepId repId,
            Guid trId,
            SEID user,
            string clientMachine)
        {
            var response = new WorkspaceVersionResponse
            {
                HeadChangeset = GetSecuredItemHandler()
                    .GetNewestChangesetForRepository(orgId, repId, trId, user, clientMachine).GUID,
                LastGrantedAccessModifiedTime = SecurityManager.LastTreesSecurityModifiedTime.Get(orgId, repId),
            };

            List<UvcsConnectionInfo> uvcsConnections = GetSecuredCloudWorkspaceHandler()
                .GetUvcsConnections(orgId, repId, user, clientMachine);
            
            // With no connections, UvcsConnections stays null instead of an empty list, so callers
            // must handle null.
            if (uvcsConnections == null || uvcsConnections.Count == 0)
            {
                return response;
            }

            response.UvcsConnections =
                new List<WorkspaceVersionResponse.UvcsConnection>(uvcsConnections.Count);

            foreach (UvcsConnectionInfo uvcsConnection in uvcsConnections)
            {
                // Version comes from the connection's MetadataId; each head lookup is separate, so
                // one failing target only blanks its own HeadChangeset.
                response.UvcsConnections.Add(new WorkspaceVersionResponse.UvcsConnection
                {
                    Id = uvcsConnection.Id,
                    Version = uvcsConnection.MetadataId,
                    HeadChangeset = TryGetUvcsTargetHeadChangesetGuid(
                        uvcsConnection.TargetServer,
                        uvcsConnection.TargetRepId,
                        uvcsConnection.TargetType,
                        uvcsConnection.TargetId)
                });
            }

            return response;
        }

        private static Guid TryGetUvcsTargetHeadChangesetGuid(
            string server,
            RepId repId,
            UvcsConnectionTargetType targetType,
            int targetId)
        {
            try
            {
                return GetUvcsTargetHeadChangeset
                    .Get(server, repId, targetType, targetId).GUID;
            }
            catch (System.Exception ex)
            {
                // Logs the target type, id, repository and server with the error message and stack
                // trace, then returns Guid.Empty so the rest of the response is still built.
                mLog.ErrorFormat(
                    "The head changeset for {0} target {1} at {2}@{3} cannot be resolved due to error {4}{5}{6}",
                    targetType, targetId, repId, server,
                    ex.Message, Environment.NewLine, ex.StackTrace);

                return Guid.Empty;
            }
        }

        /// <summary>
        /// The explicit cast throws InvalidCastException if the service registered under this name
        /// is of another type.
        /// </summary>
        private static IServerItemHandler GetSecuredItemHandler()
        {
            return (IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler");
        }

        private static IServerCloudWorkspaceHandler GetSecuredCloudWorkspaceHandler()
        {
            return (IServerCloudWorkspaceHandler)ServiceGarage.Get().FindExternalService("CloudWorkspaceHandler");
        }

        /// <summary>
        /// Shared by all calls; messages go to the logger named "WorkspaceApi".
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("WorkspaceApi");
    }
}
