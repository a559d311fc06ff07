/*
 * Derives, from a process id, a per-process JSON file path in the system temp directory, plus the
 * matching lock file path.
 */
using System.IO;

namespace Codice.CM.Server.WatchDog
{
    class HoundDogFile
    {
        internal static string GetFilePath(int pid)
        {
            return Path.Combine(Path.GetTempPath(), string.Format("hounddog.{0}.json", pid));
        }

        internal static string GetFileLockPath(string filePath)
        {
            return filePath + ".lock";
        }
    }
}
