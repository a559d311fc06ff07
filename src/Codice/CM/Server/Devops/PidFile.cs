/*
 * Builds the path of the PID file for a named process inside the PID folder of the devops storage,
 * creating that folder first when it is missing.
 */
using System.IO;

namespace Codice.CM.Server.Devops
{
    internal static class PidFile
    {
        internal static string GetPath(string devopsPath, string name)
        {
            string pidFolder = DevopsStoragePath.GetPidFolder(devopsPath);

            if (!Directory.Exists(pidFolder))
                Directory.CreateDirectory(pidFolder);

            return Path.Combine(
                pidFolder, DevopsStoragePath.GetPidFileNameFromName(name));
        }
    }
}
