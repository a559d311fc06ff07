/*
 * Looks up a repository of an organization by its GUID and returns its id. The lookup runs inside
 * AuthenticatedCall.RunForOrganization as the given SEID. It uses the repository handler taken
 * from the service registry and the organization id resolved from the organization's name.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

using WebAdmin.WebApi.Controllers.Queries;

namespace WebAdmin.Controllers
{
    /// <summary>
    /// Finds a repository of the organization by its GUID. RepId.Invalid means no repository has
    /// it.
    /// </summary>
    public static class GetRepIdFromGuid
    {
        public static RepId Get(
            string organization,
            Guid repositoryGuid,
            SEID seid,
            PlasticMethodCall methodCall)
        {
            RepositoryInfo repInfo = AuthenticatedCall.RunForOrganization(
                organization, seid, methodCall,
                () => GetRepositoryHandler().GetRepositoryInfo(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repositoryGuid,
                    seid,
                    CmEnvironment.MachineName));

            // A null info is turned into RepId.Invalid, so callers test a single value instead of
            // null.
            return repInfo == null ? RepId.Invalid : repInfo.Id;
        }

        static IServerRepositoryHandler GetRepositoryHandler()
        {
            // The handler is looked up by service name on every call and then cast, and the cast
            // throws if the registered service is of another type.
            return (IServerRepositoryHandler)ServiceGarage.Get().FindExternalService(
                "RepositoryHandler");
        }
    }
}
