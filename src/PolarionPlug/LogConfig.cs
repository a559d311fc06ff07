/*
 * Builds the full path of the log configuration file. The file name is fixed, and it is placed in
 * a given base directory or, when none is given, beside the running assembly.
 */
using System.IO;
using System.Reflection;

namespace PolarionPlug
{
    internal static class LogConfig
    {
        private const string LOG_CONFIG_FILE = "polarionplug.log.conf";

        #region INTERNAL_METHODS

        internal static string GetLogConfigFile(string basePath)
        {
            return Path.Combine(GetBasePath(basePath), LOG_CONFIG_FILE);
        }

        #endregion

        #region PRIVATE_METHODS

        private static string GetBasePath(string basePath)
        {
            // A null or empty base path falls back to the folder of the executing assembly.
            if (string.IsNullOrEmpty(basePath))
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            return basePath;
        }

        #endregion
    }
}
