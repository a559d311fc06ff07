/*
 * Converts an organization, found by name, using a conversion request, and rolls one back by
 * genesisOrgId; both return a uint.
 */
#nullable enable

using PlasticPipe.Server;
using WebAdmin.GalviLio.Models.Requests;

namespace WebAdmin.GalviLio.Controllers
{
    public interface IMigrateOrganization
    {
        uint ToUnity(
            string organizationName,
            ConvertToUnityRequest request,
            PlasticMethodCall methodCall);

        uint RollbackToCloud(
            string genesisOrgId,
            RollbackToCloudRequest request,
            PlasticMethodCall methodCall);
    }
}
