/*
 * Resets an organization's permissions, found by unityOrgId, or sets separate allowed and denied
 * permissions for one target SEID there on behalf of a caller.
 */
#nullable enable

using Codice.CM.Common;
using PlasticPipe.Server;
using WebAdmin.GalviLio.Models.Responses;

namespace WebAdmin.CloudApi.Controllers
{
    public interface IResetOrganizationPermissions
    {
        void ResetUnityOrganizationPermissions(string unityOrgId);

        PlasticPermissionResponse SetOrganizationPermissions(
            string unityOrgId, SEID targetSeid,
            Permissions allowed, Permissions denied,
            SEID callerUser, PlasticMethodCall methodCall);
    }
}
