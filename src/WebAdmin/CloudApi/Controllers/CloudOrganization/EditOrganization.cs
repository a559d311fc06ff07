/*
 * Applies a partial edit to a cloud organization and reports the outcome as an ErrorResponse whose
 * Error is null on success. Edit first checks that the organization exists. It then applies the
 * status, name, Unity org id and readonly mode changes in that order, each only when the request
 * carries a value, and stops at the first failure without undoing earlier changes. Renaming and
 * changing the Unity org id are refused while the organization is in readonly mode, but the status
 * change and the readonly toggle are not checked. Once a rename succeeds, later steps use the new
 * name.
 */
using Codice.CM.Server;
using Codice.CM.Server.ReadOnly;
using Codice.LogWrapper;
using WebAdmin.CloudApi.Models.Responses;
using WebAdmin.CloudApi.Models.Requests;

using static WebAdmin.CloudApi.Models.Requests.EditOrganizationRequest;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class EditOrganization : IEditOrganization
    {
        /// <summary>
        /// One shared logger for all instances; it records renames, refused renames and status
        /// changes.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("EditOrganization");

        private readonly IGetOrganizationId mGetOrganizationId;

        private readonly IOrganizationIsInReadonlyMode mOrganizationIsInReadonlyMode;
        private readonly ISetOrganizationReadonlyMode mSetOrganizationReadonlyMode;

        private readonly IRenameOrganization mRenameOrganization;
        private readonly IOrganizationExists mOrganizationExists;
        private readonly IChangeOrganizationStatus mChangeOrganizationStatus;
        private readonly IChangeOrganizationUnityOrgId mChangeOrganizationUnityOrgId;

        public EditOrganization(
            IGetOrganizationId getOrganizationId,
            IOrganizationIsInReadonlyMode organizationIsInReadonlyMode,
            ISetOrganizationReadonlyMode setOrganizationReadonlyMode,
            IRenameOrganization renameOrganization,
            IOrganizationExists organizationExists,
            IChangeOrganizationStatus changeOrganizationStatus,
            IChangeOrganizationUnityOrgId changeOrganizationUnityOrgId)
        {
            mGetOrganizationId = getOrganizationId;
            mOrganizationIsInReadonlyMode = organizationIsInReadonlyMode;
            mSetOrganizationReadonlyMode = setOrganizationReadonlyMode;
            mRenameOrganization = renameOrganization;
            mOrganizationExists = organizationExists;
            mChangeOrganizationStatus = changeOrganizationStatus;
            mChangeOrganizationUnityOrgId = changeOrganizationUnityOrgId;
        }

        /// <summary>
        /// Example: for organization "a" with NewName "b" and ReadOnlyMode Enabled, the existence
        /// check runs against "a", the rename runs, and readonly mode is then enabled on "b". If
        /// the rename fails, readonly mode is never touched.
        /// </summary>
        ErrorResponse IEditOrganization.Edit(
            string organization, EditOrganizationRequest request)
        {
            if (!mOrganizationExists.ExistsWithName(organization))
            {
                return new ErrorResponse(
                    "OrganizationNotFound",
                    $"Organization '{organization}' not found");
            }

            // Null or empty Status skips this step; a failed change returns immediately, so no
            // rename or later step runs.
            if (!string.IsNullOrEmpty(request.Status))
            {
                ErrorResponse statusChanged = ChangeOrganizationStatus(
                    organization, request.Status);
                if (statusChanged.Error != null)
                    return statusChanged;
            }

            if (!string.IsNullOrEmpty(request.NewName))
            {
                ErrorResponse renamed = RenameOrganization(organization, request.NewName);
                if (renamed.Error != null)
                    return renamed;

                // The following steps must address the renamed organization, so the local name is
                // replaced before they run.
                organization = request.NewName;
            }

            // Only null is tested here, so an empty UnityOrgId is still passed on, unlike Status
            // and NewName, which skip on empty.
            if (request.UnityOrgId != null)
            {
                ErrorResponse unityOrgIdChanged = ChangeUnityOrgId(
                    organization, request.UnityOrgId);
                if (unityOrgIdChanged.Error != null)
                    return unityOrgIdChanged;
            }

            // When no readonly value is given, the edit ends successfully and the readonly state
            // is left as it is.
            if (!request.ReadOnlyMode.HasValue)
                return new ErrorResponse();

            // Exceptions thrown while setting readonly mode are not caught in Edit and propagate
            // to its caller instead of becoming an ErrorResponse.
            SetReadonlyMode(
                organization,
                request.ReadOnlyMode.Value,
                GetReadonlyReason(request.ReadOnlyReason),
                mSetOrganizationReadonlyMode,
                mOrganizationIsInReadonlyMode,
                mGetOrganizationId);

            return new ErrorResponse();
        }

        /// <summary>
        /// Static, so all collaborators are passed in. Any state other than Enabled disables
        /// readonly mode with the given reason.
        /// </summary>
        private static void SetReadonlyMode(
            string organization,
            ReadOnlyModeState readOnlyMode,
            ReadonlyReason readonlyReason,
            ISetOrganizationReadonlyMode setOrganizationReadonlyMode,
            IOrganizationIsInReadonlyMode organizationIsInReadonlyMode,
            IGetOrganizationId getOrganizationId)
        {
            uint organizationId = getOrganizationId.GetOrganizationId(organization);

            if (readOnlyMode != ReadOnlyModeState.Enabled)
            {
                setOrganizationReadonlyMode.Disable(organizationId, readonlyReason);
                return;
            }

            // A failed enable is tolerated only when the organization is already readonly for the
            // same reason, so repeating an enable request succeeds. Any other failure is rethrown
            // with its original stack trace.
            try
            {
                setOrganizationReadonlyMode.Enable(organizationId, readonlyReason);
                return;
            }
            catch
            {
                if (organizationIsInReadonlyMode.IsInReadonlyMode(
                    organization, out ReadonlyReason currentReadonlyReason) &&
                    currentReadonlyReason == readonlyReason)
                {
                    return;
                }

                throw;
            }
        }

        /// <summary>
        /// Null and any unmapped request value both map to ReadonlyReason.None.
        /// </summary>
        private static ReadonlyReason GetReadonlyReason(ReadonlyReasonType? readOnlyReason)
        {
            if (readOnlyReason == null)
                return ReadonlyReason.None;

            switch (readOnlyReason)
            {
                case ReadonlyReasonType.Migration:
                    return ReadonlyReason.Migration;
                case ReadonlyReasonType.UgoQuotaExceeded:
                    return ReadonlyReason.UgoQuotaExceeded;
                default:
                    return ReadonlyReason.None;
            }
        }

        /// <summary>
        /// Any readonly reason blocks the edit; a successful check returns an ErrorResponse with no
        /// error.
        /// </summary>
        private ErrorResponse CheckOrganizationCanBeEdited(string organization)
        {
            bool bIsInReadonlyMode = mOrganizationIsInReadonlyMode.IsInReadonlyMode(
                organization, out ReadonlyReason readonlyReason);

            if (!bIsInReadonlyMode)
                return new ErrorResponse();

            return new ErrorResponse(
                "OrganizationInReadOnlyMode",
                $"Organization '{organization}' is in readonly mode and does not accept changes");
        }

        private ErrorResponse RenameOrganization(string organization, string newName)
        {
            ErrorResponse organizationCanBeEditedResult = CheckOrganizationCanBeEdited(
                organization);

            if (organizationCanBeEditedResult.Error != null)
                return organizationCanBeEditedResult;

            // A rename onto an existing name is logged and rejected before anything changes.
            if (mOrganizationExists.ExistsWithName(newName))
            {
                mLog.WarnFormat(
                    "Unable to rename organization '{0}' to '{1}' because there's already an organization with that name.",
                    organization,
                    newName);

                return new ErrorResponse(
                    "OrganizationAlreadyExists",
                    $"Organization '{newName}' already exists");
            }

            // The id is read before renaming because the lookup is by name, and the id is still
            // needed for logging and cache cleanup afterwards.
            uint orgId = mGetOrganizationId.GetOrganizationId(organization);

            mRenameOrganization.Rename(organization, newName);

            mLog.InfoFormat(
                "Organization '{0}' (orgId:{1}) was renamed to '{2}'",
                organization,
                orgId,
                newName);

            // Both caches are cleared by organization id, which the rename does not change. This
            // runs only if Rename returned without throwing.
            SecurityManager.SecurityFactory.CleanOrganizationInfo(orgId);
            SecurityManager.CheckPerm.PermissionCache.ClearOrganization(orgId);

            return new ErrorResponse();
        }

        /// <summary>
        /// Validation of the status value is left to TryChangeStatusByOrganizationName. Its error
        /// text is logged and returned under the "ApiError" code.
        /// </summary>
        private ErrorResponse ChangeOrganizationStatus(string organization, string status)
        {
            if (!mChangeOrganizationStatus.TryChangeStatusByOrganizationName(
                organization, status, out string error))
            {
                mLog.ErrorFormat(
                    "Unable to change status of organization '{0}' to '{1}': {2}",
                    organization,
                    status,
                    error);

                return new ErrorResponse("ApiError", error);
            }

            mLog.InfoFormat(
                "Status of organization '{0}' changed to '{1}'",
                organization,
                status);
            return new ErrorResponse();
        }

        /// <summary>
        /// Applies the readonly guard, then reports a false result from ChangeUnityOrgId as
        /// OrganizationNotFound, even though Edit has already checked that the organization exists.
        /// </summary>
        private ErrorResponse ChangeUnityOrgId(string organization, string unityOrgId)
        {
            ErrorResponse organizationCanBeEditedResult = CheckOrganizationCanBeEdited(
                organization);

            if (organizationCanBeEditedResult.Error != null)
                return organizationCanBeEditedResult;

            bool bOrganizationMatched = mChangeOrganizationUnityOrgId.ChangeUnityOrgId(
                organization, unityOrgId);

            if (!bOrganizationMatched)
            {
                return new ErrorResponse(
                    "OrganizationNotFound",
                    $"Organization '{organization}' not found");
            }

            return new ErrorResponse();
        }
    }
}
