/*
 * Finds organizations and repositories that still have data but are no longer known to the server.
 * Candidates come from the ids found in local storage, plus the cloud's ids when a cloud checker
 * is given. Every id still returned by the organization list or the repository queries is then
 * removed. Candidates from local storage must be older than ten minutes, while cloud ids are taken
 * without an age limit.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Server;

namespace DatalayerFs.Cloud
{
    internal static class FindUnreachable
    {
        internal static List<uint> FindOrganizations(
            Organizations organizations,
            StorageFilePaths storageFilePaths,
            IExistOnCloud existOnCloud)
        {
            // An unset organization list is an error, not an empty list, because otherwise every
            // stored organization would be reported.
            if (organizations == null)
                throw new Exception("Organizations are not configured");

            var organizationIds = storageFilePaths.GetExistingOrganizationIdsOlderThan(
                DateTime.UtcNow.AddMinutes(-ANTIRACE_TIME_MINUTES));

            if (existOnCloud != null)
                organizationIds.UnionWith(existOnCloud.GetExistingOrganizationIds());
 
            foreach (uint orgId in organizations.GetAllOrganizationIds())
            {
                organizationIds.Remove(orgId);
            }

            return new List<uint>(organizationIds);
        }

        internal static List<RepId> FindRepositories(
            uint orgId,
            StorageFiles storageFiles,
            IExistOnCloud existOnCloud)
        {
            DateTime antiraceTime = DateTime.UtcNow.AddMinutes(-ANTIRACE_TIME_MINUTES);
            // Folders of deleted repositories are candidates too, alongside the live repository
            // folders.
            var repIds = storageFiles.Paths.GetExistingDeletedRepositoryIdsOlderThan(orgId, antiraceTime);
            repIds.UnionWith(storageFiles.Paths.GetExistingRepositoryIdsOlderThan(orgId, antiraceTime));

            if (existOnCloud != null)
                repIds.UnionWith(existOnCloud.GetExistingRepositoriesIds(orgId));

            // A repository counts as reachable if it appears in either the live or the deleted
            // repository list, so both are subtracted.
            HashSet<RepId> allRepositoriesIds = new HashSet<RepId>(RepositoryQuery.GetRepIdList(orgId, null, storageFiles));
            foreach (RepId repId in allRepositoriesIds)
            {
                repIds.Remove(repId);
            }

            HashSet<RepId> allDeletedRepositoriesIds = new HashSet<RepId>(RepositoryQuery.GetDeletedRepIdList(orgId, null, storageFiles));
            foreach (RepId repId in allDeletedRepositoriesIds)
            {
                repIds.Remove(repId);
            }

            return new List<RepId>(repIds);
        }

        const int ANTIRACE_TIME_MINUTES = 10;
    }
}
