/*
 * Lists Unity project data for an organization's repositories in three response shapes: a full
 * list, a legacy format and a list of project ids. Each entry point runs its worker through
 * AuthenticatedCall.RunForOrganization with the caller's SEID and method call. Each worker
 * resolves the organization id, lists VCS repositories through the "RepositoryHandler" service and
 * skips deleted ones. For every remaining repository it reads Unity project info through
 * GetRepositoryUnityProjects, which serves cached results keyed by the changeset-zero object id or
 * computes them. When a repository has several projects and only one is wanted, only those rooted
 * at "/" are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.CM.Server.UnityProject;
using Codice.CM.Interfaces;
using Codice.Utils;

using WebAdmin.CloudApi.Models.Responses;
using PlasticPipe.PlasticProtocol.Messages;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.CloudApi.Controllers.UnityProjects
{
    class UnityProjects : IUnityProjects
    {
        /// <summary>
        /// Full listing. bAllowMultiProjects decides whether every project in a repository is
        /// reported or only root-level ones.
        /// </summary>
        List<UnityProjectResponse> IUnityProjects.Get(
            string organization,
            bool bOnlyWithUnityProject,
            bool bAllowMultiProjects,
            Codice.CM.Common.SEID seid,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    return GetUnityProjects(
                        organization, bOnlyWithUnityProject, bAllowMultiProjects, seid, methodCall);
                }, false);
        }

        LegacyUnityProjectsResponse IUnityProjects.GetWithLegacyFormat(
            string organization,
            bool bOnlyWithUnityProject,
            Codice.CM.Common.SEID seid,
            PlasticPipe.Server.PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(
               organization, seid, methodCall, () =>
               {
                   return GetUnityProjectsWithLegacyFormat(
                       organization, bOnlyWithUnityProject, seid, methodCall);
               }, false);
        }

        UnityProjectIdsResponse IUnityProjects.GetProjectIds(
            string organization,
            Codice.CM.Common.SEID seid,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            bool bIsEncrypted)
        {
            return AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall, () =>
                {
                    return GetUnityProjectIds(
                        organization, bIsEncrypted, seid, methodCall);
                }, false);
        }

        /// <summary>
        /// All project reads in this listing share the implicit transaction and the local machine
        /// name used for the repository queries.
        /// </summary>
        static List<UnityProjectResponse> GetUnityProjects(
            string organization,
            bool bOnlyWithUnityProject,
            bool bAllowMultiProjects,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            Guid trId = Constants.IMPLICIT_TRANSACTION;

            string machine = CmEnvironment.MachineName;

            var repositoryHandler = (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService("RepositoryHandler");

            RepositoryInfo[] vcsRepositories = repositoryHandler.GetRepositoryList(
                orgId, RepositoryType.VCS, user, machine);

            // Returning early avoids the second repository query for Project-type repositories
            // when there are no VCS repositories to match.
            if (vcsRepositories.Length == 0)
                return new List<UnityProjectResponse>(0);

            var result = new List<UnityProjectResponse>(vcsRepositories.Length);

            // Non-deleted Project repositories are indexed by name so that module repositories can
            // find their root project. ToDictionary throws if two of them share a name.
            var projectByName = repositoryHandler.GetRepositoryList(orgId, RepositoryType.Project, user, machine)
                .Where(rep => !RepositoryInfo.IsDeleted(rep))
                .ToDictionary(rep => rep.Name);

            foreach (var repInfo in vcsRepositories)
            {
                if (RepositoryInfo.IsDeleted(repInfo))
                    continue;

                AddUnityProjectsFromRepository(
                    organization,
                    orgId,
                    repInfo,
                    bOnlyWithUnityProject,
                    bAllowMultiProjects,
                    user,
                    trId,
                    projectByName,
                    methodCall,
                    result);
            }

            return result;
        }

        /// <summary>
        /// Appends zero, one or several responses for one repository to result.
        /// </summary>
        static void AddUnityProjectsFromRepository(
            string organization,
            uint orgId,
            RepositoryInfo repInfo,
            bool bOnlyWithUnityProject,
            bool bAllowMultiProjects,
            SEID author,
            Guid trId,
            Dictionary<string, RepositoryInfo> projectByName,
            PlasticMethodCall methodCall,
            List<UnityProjectResponse> result)
        {
            List<UnityProjectInfo> projectInfos = GetRepositoryUnityProjects(
                orgId, repInfo.Id,
                DataQueryFactory.Get().GetChangesetZeroObjectId(orgId, repInfo.Id),
                author, trId, methodCall);

            // Example: projects at "/" and "/Sub" reduce to the one at "/". If none is rooted at
            // "/", the list becomes empty and the repository is treated as having no project.
            if (!bAllowMultiProjects && projectInfos.Count > 1)
                projectInfos = projectInfos.Where(p => p.RootPath == "/").ToList();

            // When only repositories with a Unity project are wanted, a repository with no
            // project, or whose first project is encrypted, adds nothing.
            if (bOnlyWithUnityProject)
            {
                if (projectInfos.Count == 0)
                    return;

                if (projectInfos[0].IsEncrypted)
                    return;
            }

            // Only module repositories get a project match; for every other repository ProjectName
            // and ProjectGuid stay null.
            RepositoryInfo projectInfo = null;
            if (Module.IsModule(repInfo.Name))
                projectByName.TryGetValue(Module.GetRootRepositoryName(repInfo.Name), out projectInfo);

            // UpdatedAt is taken from the UTC timestamp of the repository's newest changeset.
            DateTime repositoryCreationDate = DataQueryFactory.Get().GetNewestChangesetForRepository(orgId, repInfo.Id).UtcTimeStamp;

            // A repository without projects still yields one entry, with no Unity path, version or
            // id.
            if (projectInfos.Count == 0)
            {
                result.Add(new UnityProjectResponse
                {
                    OrganizationName = organization,

                    ProjectGuid = projectInfo?.GUID ?? null,
                    ProjectName = projectInfo?.Name,

                    RepositoryGuid = repInfo.GUID,
                    RepositoryName = repInfo.Name,

                    UpdatedAt = repositoryCreationDate,
                });
                return;
            }

            foreach (var projectInfoData in projectInfos)
            {
                // With several projects allowed, encrypted ones are dropped individually when only
                // Unity projects are wanted.
                if (bOnlyWithUnityProject && projectInfoData.IsEncrypted)
                    continue;

                // An empty Unity project id is reported as null.
                result.Add(new UnityProjectResponse
                {
                    OrganizationName = organization,

                    ProjectGuid = projectInfo?.GUID ?? null,
                    ProjectName = projectInfo?.Name,

                    RepositoryGuid = repInfo.GUID,
                    RepositoryName = repInfo.Name,

                    UpdatedAt = repositoryCreationDate,
                    IsEncrypted = projectInfoData.IsEncrypted,
                    Path = projectInfoData.RootPath,
                    UnityProjectVersion = projectInfoData.EditorVersion,
                    UnityProjectId = projectInfoData.ProjectId == "" ? null : projectInfoData.ProjectId,
                });
            }
        }

        /// <summary>
        /// Unlike GetUnityProjects, this always keeps at most the root-level project and reports
        /// one entry per repository.
        /// </summary>
        static LegacyUnityProjectsResponse GetUnityProjectsWithLegacyFormat(
            string organization,
            bool bOnlyWithUnityProject,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            string machine = CmEnvironment.MachineName;

            var legacyProjects = new List<LegacyUnityProjectsResponse.UnityProject>();

            var repositoryHandler = (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService("RepositoryHandler");

            foreach (RepositoryInfo repInfo in repositoryHandler.GetRepositoryList(
                orgId, RepositoryType.VCS, user, machine))
            {
                if (RepositoryInfo.IsDeleted(repInfo))
                    continue;

                // On failure the project is still added unless bOnlyWithUnityProject is set; its
                // UnityVersion then holds the "::NONE::" or "::UNKNOWN::" marker.
                if (!TryGetUnityProjectWithLegacyFormat(
                    organization, repInfo, user, methodCall,
                    out LegacyUnityProjectsResponse.UnityProject project))
                {
                    if (bOnlyWithUnityProject)
                        continue;
                }

                legacyProjects.Add(project);
            }

            return new LegacyUnityProjectsResponse() { Projects = legacyProjects };
        }

        /// <summary>
        /// OrgId and OrgName both get the prefixed organization string, for example
        /// "&lt;prefix&gt;-acme" for organization "acme". Id and Name are the repository name, and
        /// Guid starts as the repository GUID.
        /// </summary>
        static LegacyUnityProjectsResponse.UnityProject BuildLegaycProject(
            RepositoryInfo repInfo, string organization)
        {
            string orgId = $"{PLASTIC_ORG_PREFIX}-{organization}";
            string repGuid = repInfo.GUID.ToString();

            LegacyUnityProjectsResponse.UnityProject project =
                new LegacyUnityProjectsResponse.UnityProject();

            project.Id = repInfo.Name;
            project.RepGuid = repInfo.GUID.ToString();
            project.Guid = repGuid;
            project.Name = repInfo.Name;
            project.OrgId = orgId;
            project.OrgName = orgId;
            project.IsActive = true;
            project.ServiceFlags = new LegacyUnityProjectsResponse.ServiceFlags() { IsCollab = true };
            return project;
        }

        /// <summary>
        /// Returns false when no usable project exists, leaving a marker in UnityVersion. The out
        /// project is always built, even on failure.
        /// </summary>
        static bool TryGetUnityProjectWithLegacyFormat(
            string organization,
            RepositoryInfo repInfo,
            SEID user,
            PlasticMethodCall methodCall,
            out LegacyUnityProjectsResponse.UnityProject project)
        {
            // The organization id is resolved again for every repository handled.
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            project = BuildLegaycProject(repInfo, organization);
            project.UpdatedAt = DataQueryFactory.Get().GetNewestChangesetForRepository(
                orgId, repInfo.Id).UtcTimeStamp;

            List<UnityProjectInfo> projectInfos = GetRepositoryUnityProjects(
                orgId, repInfo.Id,
                DataQueryFactory.Get().GetChangesetZeroObjectId(orgId, repInfo.Id),
                user, Constants.IMPLICIT_TRANSACTION, methodCall);

            if (projectInfos.Count > 1)
                projectInfos = projectInfos.Where(p => p.RootPath == "/").ToList();

            if (projectInfos.Count == 0)
            {
                project.UnityVersion = "::NONE::";
                return false;
            }

            UnityProjectInfo projectInfo = projectInfos[0];
            if (projectInfo.IsEncrypted)
            {
                project.UnityVersion = "::UNKNOWN::";
                return false;
            }

            project.UnityVersion = projectInfo.EditorVersion;
            // Guid switches from the repository GUID to the Unity project id only when that id is
            // non-empty.
            project.Guid = string.IsNullOrEmpty(projectInfo.ProjectId) ?
                repInfo.GUID.ToString() : projectInfo.ProjectId;

            return true;
        }

        /// <summary>
        /// Repositories without a Unity project are left out. For an encrypted project, "Encrypted"
        /// is reported in place of its id.
        /// </summary>
        static UnityProjectIdsResponse GetUnityProjectIds(
            string organization,
            bool bIsEncryptedOrganization,
            SEID user,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            List<UnityProjectIdsResponse.UnityProject> unityProjects = new List<UnityProjectIdsResponse.UnityProject>();

            var repositoryHandler = (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService("RepositoryHandler");

            foreach (RepositoryInfo repInfo in repositoryHandler.GetRepositoryList(
                orgId, RepositoryType.VCS, user, CmEnvironment.MachineName))
            {
                if (RepositoryInfo.IsDeleted(repInfo))
                    continue;

                List<UnityProjectInfo> projectInfos = GetRepositoryUnityProjects(
                    orgId, repInfo.Id,
                    DataQueryFactory.Get().GetChangesetZeroObjectId(orgId, repInfo.Id),
                    user, Constants.IMPLICIT_TRANSACTION, methodCall);

                if (projectInfos.Count > 1)
                    projectInfos = projectInfos.Where(p => p.RootPath == "/").ToList();

                if (projectInfos.Count == 0)
                    continue;

                UnityProjectInfo projectInfo = projectInfos[0];

                unityProjects.Add(BuildUnityProjectIds(
                    repInfo,
                    (projectInfo.IsEncrypted) ? "Encrypted" : projectInfo.ProjectId));
            }

            return new UnityProjectIdsResponse() { Projects = unityProjects };
        }

        /// <summary>
        /// A cache hit returns without touching methodCall or the readonly check. On a miss, the
        /// project list is computed with the repository's readonly state.
        /// </summary>
        static List<UnityProjectInfo> GetRepositoryUnityProjects(
            uint orgId,
            RepId repId,
            long csetZeroObjId,
            SEID author,
            Guid trId,
            PlasticMethodCall methodCall)
        {
            List<UnityProjectInfo> projectInfos;
            if (UnityProjectSettings.TryGetCachedUnityProjects(
                orgId, repId, csetZeroObjId, out projectInfos))
                return projectInfos;

            // methodCall may be null; when it is present, the call is marked as Internal before
            // projects are computed.
            if (methodCall != null)
                methodCall.UpdateMethod(PlasticMethods.Internal);

            // Readonly means that a write operation is not allowed for this repository within the
            // given transaction.
            bool bIsInReadonlyMode = !CheckReadonlyModes.IsWriteOperationAllowed(
                orgId, repId, trId);

            return UnityProjectSettings.GetUnityProjects(
                orgId, repId, csetZeroObjId, author, trId,
                bIsInReadonlyMode, author);
        }

        /// <summary>
        /// Fills the repository name and GUID, plus the cloud project id or the "Encrypted"
        /// placeholder chosen by the caller.
        /// </summary>
        static UnityProjectIdsResponse.UnityProject BuildUnityProjectIds(
            RepositoryInfo repInfo, string projectGuid)
        {
            UnityProjectIdsResponse.UnityProject project =
                new UnityProjectIdsResponse.UnityProject();

            project.RepoName = repInfo.Name;
            project.RepoGuid = repInfo.GUID.ToString();
            project.CloudProjectId = projectGuid;

            return project;
        }

        /// <summary>
        /// Prepended with a hyphen to the organization name to form the legacy OrgId and OrgName.
        /// </summary>
        private const string PLASTIC_ORG_PREFIX = "151d73c7-38cb-4eec-b11e-34764e707226";
    }
}
