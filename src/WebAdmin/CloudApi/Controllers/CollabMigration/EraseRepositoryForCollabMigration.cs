/*
 * Erases an organization's repository identified by a GUID string. It resolves the organization
 * id, validates the GUID, looks up the repository as the everybody SEID, runs the read-only-mode
 * check, and then asks the repository store to erase the repository. Bad input returns an
 * InvalidInput ErrorResponse, and an empty ErrorResponse signals success. Exceptions from the
 * lookup, the read-only check or the erase reach the caller, which is the controller's catch.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using DatalayerFs.Cloud;
using PlasticPipe.Server;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.CloudApi.Controllers.CollabMigration
{
    public class EraseRepositoryForCollabMigration
        : IEraseRepositoryForCollabMigration
    {
        ErrorResponse IEraseRepositoryForCollabMigration.Erase(
            string organization,
            string repoGuid,
            PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            mLog.InfoFormat(
                "Delete repo request -> rep:{0} for organization '{1}'",
                repoGuid, organization);

            // The organization id is resolved and the request logged before the GUID is parsed, so
            // a malformed GUID still leaves a log line.
            if (!Guid.TryParse(repoGuid, out Guid repoGuidGuid))
                return new ErrorResponse("InvalidInput", "Invalid repository guid");

            RepositoryInfo repInfo = FindRepIdFromGuid(
                organization,
                orgId,
                repoGuidGuid,
                methodCall);

            if (repInfo == null)
                return new ErrorResponse("InvalidInput", "Repository not found");

            // The name callback ignores its RepId argument and returns the name of the repository
            // already found.
            CheckReadonlyModes.AbortWriteOperationIfNeeded(
                orgId, repInfo.Id, Guid.Empty, methodCall,
                (RepId _) => repInfo.Name);

            mLog.InfoFormat(
                "Going to delete rep:{0} for organization '{1}'",
                repInfo.Id, organization);

            AuthenticatedCall.RunForOrganization(
                organization, SEIDConsts.EVERYBODY_SEID, methodCall, () =>
            {
                RepositoryStoreFactory.Get().EraseJetRepository(orgId, repInfo.Id);
            });

            return new ErrorResponse();
        }

        /// <summary>
        /// Runs the GUID lookup as the everybody SEID for the organization, not as the requesting
        /// user.
        /// </summary>
        static RepositoryInfo FindRepIdFromGuid(
            string organization, uint orgId, Guid guid, PlasticMethodCall methodCall)
        {
            return AuthenticatedCall.RunForOrganization(
                organization, SEIDConsts.EVERYBODY_SEID, methodCall, () =>
                RepositoryQueryFactory.Get().GetRepositoryInfoByGuid(orgId, guid));
        }

        static readonly ILog mLog = LogManager.GetLogger("CollabMigration");
    }
}
