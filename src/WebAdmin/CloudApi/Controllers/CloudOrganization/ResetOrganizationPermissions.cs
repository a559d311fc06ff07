/*
 * Changes the permissions of an organization identified by its Unity organization id, which is
 * passed as the organization name when resolving the numeric id. One method reapplies the Unity
 * permission set through CreateOrganization. The other sets explicit allowed and denied
 * permissions for one security entity inside an authenticated organization call.
 */
using WebAdmin.WebApi.Controllers.Queries;
using WebAdmin.GalviLio.Models.Responses;

using Codice.CM.Common;
using Codice.CM.Interfaces;
using Codice.CM.Server;
using Codice.Utils;
using PlasticPipe.Server;

namespace WebAdmin.CloudApi.Controllers.CloudOrganization
{
    public class ResetOrganizationPermissions : IResetOrganizationPermissions
    {
        public void ResetUnityOrganizationPermissions(string unityOrgId)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), unityOrgId);

            CreateOrganization.SetUnityOrganizationPermissions(orgId, unityOrgId);
        }

        public PlasticPermissionResponse SetOrganizationPermissions(
            string unityOrgId, SEID targetSeid, Permissions allowed, Permissions denied, SEID callerUser, PlasticMethodCall methodCall)
        {
            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), unityOrgId);

            // Inside the authenticated call, the read-only check runs before the security handler
            // is fetched, so if it aborts the operation no permissions change. Only the allowed
            // and denied values come from the caller; the other two permission arguments are
            // NO_PERMISSIONS.
            return AuthenticatedCall.RunForOrganization(unityOrgId, callerUser, methodCall, () =>
            {
                CheckReadonlyModes.AbortWriteOperationIfNeeded(
                    orgId, RepId.Invalid, Constants.IMPLICIT_TRANSACTION, CallLog.GetMethodCallRegisteredOnCurrentThread(), _ => unityOrgId);

                var securityHandler = ServiceGarage.Get().FindService<IServerSecurityHandler>("SecurityHandler");

                securityHandler.SetPermissions(orgId, new RepositoryServerInfo(), targetSeid, allowed, denied, Permissions.NO_PERMISSIONS, Permissions.NO_PERMISSIONS, Constants.IMPLICIT_TRANSACTION, callerUser, CmEnvironment.MachineName);

                return new PlasticPermissionResponse() { Response = $"Permissions updated for organization '{unityOrgId}'" };
            }, true);
        }
    }
}
