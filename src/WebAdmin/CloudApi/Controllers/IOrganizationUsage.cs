/*
 * Reports organization usage in several shapes: one organization with selected fields, a summary
 * across a list of organizations, usage grouped per repository or per project, and active
 * organization ids for a date or a recent time span.
 */
#nullable enable

using System;
using System.Collections.Generic;

using PlasticPipe.Server;

using WebAdmin.CloudApi.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IOrganizationUsage
    {
        CalculateOrganizationsUsageResponse.OrganizationUsage Get(
            string organization, UsageFields.Values fields);

        CalculateOrganizationsUsageSummaryResponse GetSummary(
            List<string> organizations);

        OrganizationUsageResponse GroupedByRepo(
            string organization, PlasticMethodCall methodCall);

        OrganizationUsagePerProject GetUsagePerProject(
            string organizationName);
        /// <summary>
        /// The two flags widen the result to include non-billed and non-active repositories.
        /// </summary>
        OrganizationUsagePerRepositoryResponse GetUsagePerRepository(
            uint organizationId,
            RepoType repositoryType,
            bool bIncludeNonBilled,
            bool bIncludeNonActive);
        ActiveOrganizationIdsResponse GetActiveOrganizationIds(DateTime date);
        List<uint> GetActiveOrganizationsTodaySince(TimeSpan timeSpan);
        /// <summary>
        /// Try pattern: the bool says whether a snapshot file exists for the date, and the path
        /// comes back through filePath.
        /// </summary>
        bool TryGetOrganizationsUsageSnapshotFilePath(DateTime date, out string filePath);
    }
}
