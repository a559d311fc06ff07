/*
 * Looks up a repository by GUID and accepts it only if it is a project.
 */
using System;

using Codice.CM.Common;

using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.WorkbenchApi.Controllers
{
    internal static class GetProjectInfo
    {
        internal static bool TryGet(
            string organization,
            Guid projectGuid,
            SEID seid,
            PlasticMethodCall methodCall,
            out RepositoryInfo projectInfo)
        {
            projectInfo = RepositoriesQuery.GetRepositoryInfoByGuid(
                organization,
                projectGuid,
                seid,
                methodCall);

            if (projectInfo == null)
                return false;

            if (projectInfo.Type == RepositoryType.Project)
                return true;

            // Any other repository type is reported as not found, and the out value is cleared so
            // callers never receive a non-project repository.
            projectInfo = null;
            return false;
        }
    }
}
