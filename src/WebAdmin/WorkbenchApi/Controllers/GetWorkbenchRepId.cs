/*
 * Resolves a workbench GUID to its repository id and, when a project GUID is given, checks that
 * the workbench belongs to that project. Every failed step returns RepId.Invalid instead of
 * throwing: a repository that isn't found, one that isn't a workbench, a name without '/', a
 * missing or non-project project, or a failed membership check.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using PlasticPipe.Server;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class GetWorkbenchRepId
    {
        internal static RepId Get(
            string organization,
            Guid? projectGuid,
            Guid workbenchGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            // A null organization is sent as an empty string to this query.
            RepositoryInfo repository = RepositoriesQuery.GetRepositoryInfoByGuid(
                organization ?? string.Empty, workbenchGuid, seid, methodCall);

            if (repository == null || repository.Type != RepositoryType.Workbench)
                return RepId.Invalid;

            // With no project GUID the workbench is accepted without any project check.
            if (!projectGuid.HasValue)
                return repository.Id;

            int repSeparator = repository.Name.IndexOf('/');
            if (repSeparator == -1)
                return RepId.Invalid;

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            RepositoryInfo project = RepositoryQueryFactory.Get().GetRepositoryInfoByGuid(
                orgId, projectGuid.Value);

            if (project == null || project.Type != RepositoryType.Project)
                return RepId.Invalid;

            // Membership is decided only from the workbench and project names.
            if (!WorkbenchBelongsToProject.Check(repository.Name, project.Name))
                return RepId.Invalid;

            return repository.Id;
        }
    }
}
