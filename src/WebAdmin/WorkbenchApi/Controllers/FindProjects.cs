/*
 * Turns an organization's project repositories into API models. ForUser resolves the organization
 * name to its numeric id, then runs ListProjects inside the organization's authenticated call with
 * isWrite false. ListProjects asks the repository handler for project repositories, drops deleted
 * ones and returns the rest sorted by name. FindByGuid looks up one project through
 * GetProjectInfo.TryGet. Both paths build their models with BuildProjectModel.
 */
using System;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;

using PlasticPipe.Server;

using WebAdmin.WorkbenchApi.Controllers.Models;
using WebAdmin.WorkbenchApi.Controllers.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class FindProjects
    {
        internal static ProjectsResponse ForUser(
            string organization,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // The id is computed outside the lambda, so ListProjects receives the number rather
            // than the organization name.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            return AuthenticatedCall.RunForOrganization(
                organization, user, methodCall,
                () => ListProjects(orgId, user),
                /* isWrite */ false);
        }

        /// <summary>
        /// Returns null when the GUID does not resolve or resolves to a repository that is not a
        /// project.
        /// </summary>
        internal static ProjectModel FindByGuid(
            string organization,
            Guid projectGuid,
            SEID user,
            PlasticMethodCall methodCall)
        {
            // Any false result from TryGet becomes a null model here; no further checks are made
            // in this method.
            if (!GetProjectInfo.TryGet(
                    organization,
                    projectGuid,
                    user,
                    methodCall,
                    out RepositoryInfo projectInfo))
            {
                return null;
            }

            return BuildProjectModel(projectInfo);
        }

        /// <summary>
        /// Only the GUID and name are exposed.
        /// </summary>
        internal static ProjectModel BuildProjectModel(RepositoryInfo projectInfo)
        {
            return new ProjectModel
            {
                Guid = projectInfo.GUID,
                Name = projectInfo.Name
            };
        }

        static ProjectsResponse ListProjects(uint orgId, SEID user)
        {
            System.Collections.Generic.List<ProjectModel> projects =
                new System.Collections.Generic.List<ProjectModel>();

            // The list is requested with the caller's SEID and this machine's name, so the handler
            // answers for that user.
            RepositoryInfo[] projectList = GetRepositoryHandler().GetRepositoryList(
                orgId,
                RepositoryType.Project,
                user,
                Codice.CM.Common.CmEnvironment.MachineName);

            // The handler list still contains deleted repositories; they are dropped here.
            foreach (RepositoryInfo repositoryInfo in projectList)
            {
                if (RepositoryInfo.IsDeleted(repositoryInfo))
                    continue;

                projects.Add(BuildProjectModel(repositoryInfo));
            }

            // Ordinal comparison keeps the order independent of culture; for example "Zeta" sorts
            // before "alpha".
            projects.Sort((x, y) => string.CompareOrdinal(x.Name, y.Name));

            // Projects holds the filtered, sorted list and is empty, not null, when no undeleted
            // project remains.
            ProjectsResponse response = new ProjectsResponse();

            response.Projects = projects;

            return response;
        }

        /// <summary>
        /// Resolved from ServiceGarage by service name on each call; the handler is not cached in a
        /// field.
        /// </summary>
        static IServerRepositoryHandler GetRepositoryHandler()
        {
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }
    }
}
