/*
 * Registers the License area routes, all on the License controller; both the bare "license" URL
 * and "license/index" reach Index. Route names get the "license-" prefix, so "license/upload" is
 * named "license-upload-license".
 */
using Microsoft.AspNetCore.Routing;

namespace WebAdmin.Routing
{
    internal class LicenseRoutes
    {
        private const string AREA_NAME = "License";
        private const string CONTROLLER_NAME = "License";

        internal static void Build(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapAdminAreaRoute(AREA_NAME, "default", string.Empty, CONTROLLER_NAME, "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "index", "index", CONTROLLER_NAME, "Index");
            endpoints.MapAdminAreaRoute(AREA_NAME, "change-token", "change-token", CONTROLLER_NAME, "ChangeLicenseToken");
            endpoints.MapAdminAreaRoute(AREA_NAME, "upload-license", "upload", CONTROLLER_NAME, "UploadLicense");
        }
    }
}
