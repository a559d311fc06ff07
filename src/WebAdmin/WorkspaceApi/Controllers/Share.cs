/*
 * Exposes workspace-sharing calls for an organization: turning a user name into a SEID, and
 * creating or deleting shares of a workspace for a list of users and item ids. Both share
 * operations run inside an organization-scoped authenticated call. They delegate to the external
 * service registered as "CloudWorkspaceHandler", passing the organization id looked up by name, an
 * implicit transaction and the server's machine name.
 */
using System.Collections.Generic;

using Microsoft.AspNetCore.Mvc;

using Codice.CM.Common;
using Codice.CM.Common.Tree;
using Codice.CM.Interfaces;

using Codice.CM.Server;

using Codice.CM.Data;

using Codice.CM.SEIDInfo;

using WebAdmin.WebApi.Controllers.Queries;
using Codice.Utils;
using PlasticPipe.Server;


namespace WebAdmin.WorkspaceApi.Controllers
{
    public static class Share
    {
        /// <summary>
        /// Gets the organization's user security handler first, then resolves the name through it.
        /// </summary>
        public static SEID GetUserSeid(
            string organization, string user)
        {
            return SecurityManager.SecurityFactory.GetUser(organization).
                GetSEIDFromName(user, false);
        }

        /// <summary>
        /// Unlike the save and check-in paths, no workspace lock or transaction id is created here;
        /// the handler receives Constants.IMPLICIT_TRANSACTION instead. The organization id is
        /// resolved inside the lambda, so only after RunForOrganization invokes it.
        /// </summary>
        public static void ShareWorkspace(
            string organization,
            RepId repId,
            string name,
            List<SEID> shareWithUsers,
            List<long> sharedItems,
            SEID user,
            PlasticMethodCall methodCall)
        {
            AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => GetCloudWorkspaceHandler().ShareWorkspace(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    name,
                    shareWithUsers,
                    sharedItems,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    CmEnvironment.MachineName));
        }

        /// <summary>
        /// Mirrors ShareWorkspace with the same organization resolution and implicit transaction,
        /// but calls the handler's delete operation.
        /// </summary>
        public static void DeleteWorkspaceShare(
            string organization,
            RepId repId,
            List<SEID> shareUsers,
            List<long> sharedItem,
            SEID user,
            PlasticMethodCall methodCall)
        {
            AuthenticatedCall.RunForOrganization(
                organization,
                user,
                methodCall,
                () => GetCloudWorkspaceHandler().DeleteWorkspaceShare(
                    Organizations.GetOrganizationIdFromName(
                        Organizations.GetIfConfigured(), organization),
                    repId,
                    shareUsers,
                    sharedItem,
                    Constants.IMPLICIT_TRANSACTION,
                    user,
                    CmEnvironment.MachineName));
        }

        /// <summary>
        /// The service is looked up and cast on every call. A registered object of another type
        /// makes the cast throw, and a null lookup result makes the following method call throw.
        /// </summary>
        static IServerCloudWorkspaceHandler GetCloudWorkspaceHandler() => (IServerCloudWorkspaceHandler)
            ServiceGarage.Get().FindExternalService("CloudWorkspaceHandler");
    }
}
