/*
 * Creates a project, which is stored as a repository of type Project. Create resolves the
 * organization id and runs DoCreate under AuthenticatedCall for the organization and user. It then
 * turns the returned RepositoryInfo into a ProjectModel through FindProjects.BuildProjectModel.
 * DoCreate chooses between the two repository handler calls depending on the requested guid.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Requests;

namespace WebAdmin.WorkbenchApi.Controllers
{
    /// <summary>
    /// Creates a repository of type Project, with the requested guid when one is given.
    /// </summary>
    internal static class CreateProject
    {
        internal static ProjectModel Create(
            string organization,
            CreateProjectRequest request,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            RepositoryInfo projectInfo = AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => DoCreate(orgId, request, user));

            return FindProjects.BuildProjectModel(projectInfo);
        }

        static RepositoryInfo DoCreate(
            uint orgId,
            CreateProjectRequest request,
            SEID user)
        {
            // The repository handler is found by name in the service registry and cast to the
            // server interface.
            IServerRepositoryHandler repositoryHandler =
                (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                    "RepositoryHandler");

            // A null guid and Guid.Empty both take the plain CreateRepository path below, so only
            // a non-empty guid is passed on.
            if (request.Guid.HasValue && request.Guid.Value != Guid.Empty)
            {
                return repositoryHandler.CreateRepositoryWithGuid(
                    orgId,
                    request.Name,
                    request.Guid.Value,
                    RepositoryType.Project,
                    user,
                    user,
                    CmEnvironment.MachineName);
            }

            return repositoryHandler.CreateRepository(
                orgId,
                request.Name,
                RepositoryType.Project,
                user,
                user,
                CmEnvironment.MachineName);
        }
    }
}
