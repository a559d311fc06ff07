/*
 * Erases a cloud organization and returns an ErrorResponse naming the first check that failed, or
 * one built with no arguments once every step has run. The request must name an existing
 * organization, repeat that exact name as confirmation, and find it in status "disabled" or
 * "deleting". The organization is then marked "deleting". Its id-keyed data is cleared from the
 * lock manager, permission cache, data layer, usage and security stores. Only after that is its
 * name removed through IDeleteOrganization.
 */
using Codice.CM.Server;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.Locator;
using Codice.LogWrapper;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class EraseOrganization : IEraseOrganization
    {
        public EraseOrganization(
            IGetOrganizationId getOrganizationId,
            IOrganizationExists organizationExists,
            IGetOrganizationStatus getOrganizationStatus,
            IChangeOrganizationStatus changeOrganizationStatus,
            IDeleteOrganization deleteOrganization)
        {
            mGetOrganizationId = getOrganizationId;
            mOrganizationExists = organizationExists;
            mGetOrganizationStatus = getOrganizationStatus;
            mChangeOrganizationStatus = changeOrganizationStatus;
            mDeleteOrganization = deleteOrganization;
        }

        Models.Responses.ErrorResponse IEraseOrganization.Erase(
            string organization,
            string confirm)
        {
            if (!mOrganizationExists.ExistsWithName(organization))
                return new Models.Responses.ErrorResponse(
                    "OrganizationNotFound",
                    $"Organization '{organization}' not found.");

            // The confirmation is a case-sensitive exact match, so "Acme" does not confirm "acme".
            if (confirm != organization)
                return new Models.Responses.ErrorResponse(
                    "InvalidInput",
                    "Missing confirmation.");

            string status = mGetOrganizationStatus.GetStatusByName(organization);

            if (status != "disabled" && status != "deleting")
                return new Models.Responses.ErrorResponse(
                    "Forbidden",
                    "Organization status isn't 'disabled' or 'deleting'.");

            // An organization already in "deleting" skips the status change, so a call that
            // stopped partway through cleanup can be repeated. The error string is read only when
            // TryChangeStatusByOrganizationName returns false.
            if (status != "deleting"
                && !mChangeOrganizationStatus.TryChangeStatusByOrganizationName(organization, "deleting", out string? error))
                return new Models.Responses.ErrorResponse(
                    "ApiError",
                    error!);

            uint organizationId = mGetOrganizationId.GetOrganizationId(organization);

            mLog.InfoFormat("The data of the organization '{0}' ({1}) is going to be deleted.",
                organization, organizationId);

            LockManagerFactory.GetLockManager().CleanStorage(organizationId);

            SecurityManager.CheckPerm.PermissionCache.ClearOrganization(organizationId);

            Codice.CM.Data.Datalayer.Fs().EraseCloudOrganizationById(organizationId);

            ServerPartialUsage.ClearOrganization(organizationId);
            ServerId.ClearOrganization(organizationId);
            SecurityManager.SecurityFactory.CleanOrganizationInfo(organizationId);

            // The name-based removal runs after all id-based cleanup. An exception from an earlier
            // step leaves it uncalled and the status at "deleting", which the checks above accept
            // on a later attempt.
            mDeleteOrganization.DeleteByOrganizationName(organization);

            mLog.InfoFormat(
                "The organization '{0}' ({1})  was deleted from the list of available organizations.",
                organization, organizationId);

            return new Models.Responses.ErrorResponse();
        }

        readonly IGetOrganizationId mGetOrganizationId;
        readonly IOrganizationExists mOrganizationExists;
        readonly IGetOrganizationStatus mGetOrganizationStatus;
        readonly IChangeOrganizationStatus mChangeOrganizationStatus;
        readonly IDeleteOrganization mDeleteOrganization;

        static readonly ILog mLog = LogManager.GetLogger("EraseOrganization");
    }
}
