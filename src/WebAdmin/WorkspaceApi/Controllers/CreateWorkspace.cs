/*
 * Creates a cloud workspace, optionally linked to a branch on another server, and returns the new
 * workspace repository's GUID. Create resolves the organization id and runs DoCreate inside an
 * authenticated call. DoCreate first derives the name. When a connection is requested, it resolves
 * the target repository and branch before creating the workspace, then attaches the connection at
 * the workspace root.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Common.Workspaces;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkspaceApi.Controllers.Models.Requests;
using WebAdmin.WorkspaceApi.Controllers.Models.Responses;
using WebAdmin.WorkspaceApi.Controllers.Uvcs;

namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class CreateWorkspace
    {
        public static CreateWorkspaceResponse Create(
            string organization,
            CreateWorkspaceRequest createRequest,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            return AuthenticatedCall.RunForOrganization(organization, user, methodCall,
                delegate
                {
                    return DoCreate(orgId, createRequest, user);
                });
        }

        static CreateWorkspaceResponse DoCreate(
            uint orgId,
            CreateWorkspaceRequest createRequest,
            SEID user)
        {
            string wkspName = createRequest.Name;
            // A non-empty ProjectGuid prefixes the name with that repository's name, so repository
            // "game" and name "dev" give "game/dev". A null ProjectGuid or Guid.Empty keeps the
            // name as given.
            if (createRequest.ProjectGuid.HasValue)
            {
                if (createRequest.ProjectGuid.Value != Guid.Empty)
                {
                    RepositoryInfo repInfo = GetRepositoryHandler().GetRepositoryInfo(
                        orgId, createRequest.ProjectGuid.Value, user, CmEnvironment.MachineName);

                    wkspName = repInfo.Name + "/" + wkspName;
                }
            }

            // Without a connection, the workspace is created and its GUID returned straight away.
            if (createRequest.UvcsConnection == null)
            {
                RepId defaultWkspRepId = GetCloudWorkspaceHandler().CreateWorkspace (
                    orgId, wkspName, user, Constants.IMPLICIT_TRANSACTION, user, CmEnvironment.MachineName);

                return new CreateWorkspaceResponse(
                    RepositoryQueryFactory.Get().GetRepositoryGuid(orgId, defaultWkspRepId));
            }

            CreateWorkspaceRequest.CreateUvcsConnection uvcsConnectionReq = createRequest.UvcsConnection;

            // The target lookups come first, so an unknown branch throws before any workspace is
            // created.
            RepositoryInfo targetRepInfo = GetUvcsConnectionRepository(
                uvcsConnectionReq.TargetServer, uvcsConnectionReq.TargetRepositoryName);

            BranchInfo brInfo = GetUvcsConnectionBranch(
                uvcsConnectionReq.TargetServer, targetRepInfo.Id, uvcsConnectionReq.TargetBranchName);

            RepId wkspRepId = GetCloudWorkspaceHandler().CreateWorkspace (
                orgId, wkspName, user, Constants.IMPLICIT_TRANSACTION, user, CmEnvironment.MachineName);

            // The connection is mounted at "/" and targets the branch, whose id is narrowed to
            // int.
            GetCloudWorkspaceHandler().CreateUvcsConnection(
                orgId,
                wkspRepId,
                uvcsConnectionReq.Name,
                "/",
                uvcsConnectionReq.TargetServer,
                targetRepInfo.Id,
                (int)brInfo.Id,
                UvcsConnectionTargetType.Branch,
                user,
                Constants.IMPLICIT_TRANSACTION,
                user,
                CmEnvironment.MachineName);

            // The GUID is read back through the repository query for the id that CreateWorkspace
            // returned.
            return new CreateWorkspaceResponse(
                RepositoryQueryFactory.Get().GetRepositoryGuid(orgId, wkspRepId));
        }

        static BranchInfo GetUvcsConnectionBranch(string server, RepId repId, string branchName)
        {
            BranchInfo result = GetTargetHandler.
                GetBranchHandler(server).GetBranchInfoByName(repId, branchName);

            // A missing branch becomes a CmException carrying the branch name, which ends the
            // request.
            if (result == null)
                throw new CmException("BR_NOT_FOUND", branchName);

            return result;
        }

        static RepositoryInfo GetUvcsConnectionRepository(string server, string repositoryName)
        {
            return GetTargetHandler.
                GetRepositoryHandler(server).GetRepositoryInfo(repositoryName);
        }

        /// <summary>
        /// Both handlers are looked up by name from ServiceGarage on every call and cast to their
        /// interfaces.
        /// </summary>
        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.
                Get().FindExternalService("RepositoryHandler");
        }

        static IServerCloudWorkspaceHandler GetCloudWorkspaceHandler()
        {
            return (IServerCloudWorkspaceHandler)ServiceGarage.
                Get().FindExternalService("CloudWorkspaceHandler");
        }
    }
}
