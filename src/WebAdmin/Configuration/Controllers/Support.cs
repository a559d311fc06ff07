/*
 * Builds support bundle zip files in the temp directory, naming each by its GUID so that creation
 * and download find the same file.
 */
using System;

using Codice.CM.Server;
using Codice.Utils;

namespace WebAdmin.Configuration.Controllers
{
    internal static class Support
    {
        internal static string GetBundlePath(Guid bundleGuid)
        {
            // Plain concatenation: the GUID in its default hyphenated form plus ".zip" is appended
            // to the temp path.
            return TempPath.GetTempPath() + bundleGuid.ToString() + ".zip";
        }

        internal static void CreateBundle(Guid bundleGuid)
        {
            SupportInfoBundle.Create(GetBundlePath(bundleGuid));
        }
    }
}
