/*
 * Reports whether an organization has any repository with more than one changeset. It lists all
 * the organization's repositories and asks the data query for each one's changeset count.
 */
using System.Collections.Generic;
using System.Linq;
using Codice.CM.Common;
using Codice.CM.Data;

namespace WebAdmin.Controllers
{
    internal static class RepositoryServerUsage
    {
        internal static bool HasUsage(uint orgId)
        {
            return AnyHasChangesets(orgId, GetAllRepos(orgId));
        }

        private static IEnumerable<RepositoryInfo> GetAllRepos(uint orgId)
        {
            return RepositoryQueryFactory.Get().GetAllRepositories(
                orgId, null);
        }

        private static bool AnyHasChangesets(
            uint orgId,
            IEnumerable<RepositoryInfo> repoList) {

            IDataQuery dataQuery = DataQueryFactory.Get();

            // Any stops at the first match. A repository with exactly one changeset does not count
            // as usage.
            return repoList.Any(
                repo => dataQuery.GetChangesetsCount(orgId, repo.Id) > 1);
        }
    }
}
