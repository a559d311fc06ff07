using System.Collections.Generic;
using System.IO;

namespace CodiceApp.EventTracking
{
    /// <summary>
    /// Files kept in a subfolder of a base folder (the events of each process, for example).
    /// </summary>
    public static class ApplicationConfig
    {
        /// <summary>
        /// The subfolder is created if missing.
        /// </summary>
        public static string GetConfigFileName(string basePath, string directory, string fileName)
        {
            string folder = Path.Combine(basePath, directory);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }

        public static List<string> GetConfigFileNameList(
            string basePath, string directory, string searchPattern)
        {
            string folder = Path.Combine(basePath, directory);

            if (!Directory.Exists(folder))
                return new List<string>();

            return new List<string>(Directory.GetFiles(folder, searchPattern));
        }
    }
}
