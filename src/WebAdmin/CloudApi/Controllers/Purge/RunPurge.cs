/*
 * Asks the ItemHandler service to execute a registered purge and turns the ways it can fail into
 * IRunPurge.ErrorCode values. A false result from TryExecutePurge is explained by looking the
 * purge up again: absent means NotFound, present means NotReadyToPurge. Recognised exceptions
 * become error codes, and anything else propagates to the caller.
 */
using System;

using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Common.Purge;
using Codice.CM.Data;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.CM.Server.Purge;
using Codice.Utils;
using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.CloudApi.Controllers.Purge
{
    internal class RunPurge : IRunPurge
    {
        bool IRunPurge.TryRun(string organization, Guid purgeId, SEID user, PlasticMethodCall methodCall, out IRunPurge.ErrorCode error)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), organization);

            try
            {
                // The organization id is resolved again inside the lambda; the orgId above is used
                // only for the follow-up purge lookups.
                bool result = AuthenticatedCall.RunForOrganization(
                    organization, user, methodCall,
                    () =>
                        ((IServerItemHandler)ServiceGarage.Get().FindExternalService("ItemHandler")).TryExecutePurge(
                            Organizations.GetOrganizationIdFromName(
                                Organizations.GetIfConfigured(), organization),
                            purgeId,
                            Constants.IMPLICIT_TRANSACTION,
                            user, CmEnvironment.MachineName));

                if (result)
                {
                    error = IRunPurge.ErrorCode.Ok;
                    return true;
                }

                // This second lookup tells an unknown purge id apart from a purge whose state does
                // not allow execution.
                PurgeBasicInfo purge = PurgeQueryFactory.Get().GetPurgeBasicInfo(orgId, purgeId);
                if (purge == null)
                {
                    error = IRunPurge.ErrorCode.NotFound;
                    return false;
                }

                error = IRunPurge.ErrorCode.NotReadyToPurge;
                return false;
            }
            catch (CmRepoSecurityException ex)
            {
                // Only a missing view permission on the purge's own repository becomes
                // RepositoryNotAccesible. Any other permission, an unknown purge or a different
                // repository is rethrown with its original stack.
                if (!ex.Permissions.Equals(Permissions.view.ToString()))
                {
                    throw;
                }

                PurgeBasicInfo purge = PurgeQueryFactory.Get().GetPurgeBasicInfo(orgId, purgeId);
                if (purge == null || !purge.RepId.Equals(ex.RepId))
                {
                    throw;
                }

                error = IRunPurge.ErrorCode.RepositoryNotAccesible;
                return false;
            }
            catch (CmException cmEx)
            {
                // A deleted repository and an owner mismatch are both recognised by
                // KeyMessage. Other CmExceptions propagate.
                if (cmEx.KeyMessage == "REP_NOT_FOUND")
                {
                    error = IRunPurge.ErrorCode.DeletedRepository;
                    return false;
                }
                else if (cmEx.KeyMessage == "PURGE_CAN_ONLY_BE_EXECUTED_BY_ITS_OWNER")
                {
                    error = IRunPurge.ErrorCode.NotAuthor;
                    return false;
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
