/*
 * Deletes the git-repo-sync attribute from an organization's repository, located by GUID through
 * the filesystem datalayer. Empty lookups end the operation quietly: an unknown repository, a
 * repository without changeset 0, or no attribute by that name each return without error. Any
 * exception is logged with the organization name and then rethrown.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs;
using DatalayerFs.Cloud;
using Codice.LogWrapper;
using Codice.CM.Server;

namespace WebAdmin.CloudApi.Controllers.CollabMigration
{
    public class RemoveGitSyncAttributeFromRepository :
        IRemoveGitSyncAttributeFromRepository
    {
        void IRemoveGitSyncAttributeFromRepository.Remove(string organization, Guid repoGuid)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            try
            {
                RemoveGitRepoSyncAttributeFromRepository(orgId, repoGuid);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was an error running operation for organization '{0}': {1}",
                    organization, ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                // The bare throw rethrows with the original stack trace, so the controller still
                // receives the failure.
                throw;
            }
        }

        private void RemoveGitRepoSyncAttributeFromRepository(uint orgId, Guid repoGuid)
        {
            FsDatalayer datalayer = Datalayer.Fs();

            IDataQuery dataQuery = datalayer.GetDataQuery();
            IDataStore dataStore = datalayer.GetDataStore();
            IRepositoryQuery repoQuery = datalayer.GetRepositoryQuery();

            Guid implicitTransactionId = Codice.CM.Common.Constants.IMPLICIT_TRANSACTION;

            RepositoryInfo repoInfo = repoQuery.GetRepositoryInfoByGuid(orgId, repoGuid);
            if (repoInfo == null)
                return;

            // Changeset 0 must be found before the attribute is touched. Its info is not used
            // otherwise.
            ChangesetInfo changesetInfo = dataQuery.FindChangesetByNumber(
                orgId, repoInfo.Id, 0, implicitTransactionId);
            if (changesetInfo == null)
                return;

            AttributeInfo attrInfo = dataQuery.GetAttributeInfo(
                orgId, repoInfo.Id, "git-repo-sync");
            // The attribute is deleted by the id found through its name.
            if (attrInfo != null)
                dataStore.DeleteAttributeFull(orgId, repoInfo.Id, attrInfo.Id);
        }

        static readonly ILog mLog =
            LogManager.GetLogger("RemoveGitSyncAttributeFromRepository");
    }
}
