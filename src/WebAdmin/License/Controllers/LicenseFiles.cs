/*
 * Builds the paths of the license file and the license token file, both in the server directory
 * returned by ServerPath.
 */
using System.IO;

using Codice.CM.Server;

namespace WebAdmin.License.Controllers
{
    static class LicenseFiles
    {
        internal static string GetLicenseFilePath()
        {
            return Path.Combine(ServerPath.Get(), "plasticd.lic");
        }

        internal static string GetLicenseTokenFilePath()
        {
            return Path.Combine(ServerPath.Get(), "plasticd.token.lic");
        }
    }
}
