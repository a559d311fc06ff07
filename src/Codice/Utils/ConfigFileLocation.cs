/*
 * Resolves the path of a configuration file from an explicit path or a bare file name, creating
 * missing directories along the way. Relative results go through GetConfigFilePath, which prefers
 * a copy of the file in the application directory and otherwise points into the user configuration
 * folder.
 */
using System.IO;

namespace Codice.Utils
{
    public static class ConfigFileLocation
    {
        public static void AddUserDefinedConfigFilePath(string configFileName, string filePath)
        {
        }

        public static string GetConfigFilePathWithFallback(
            string desiredConfigFilePath,
            string fallbackConfigFileName)
        {
            // With no desired path, the fallback file name alone is resolved the usual way.
            if (string.IsNullOrEmpty(desiredConfigFilePath))
                return GetConfigFilePath(fallbackConfigFileName);

            // create directories to handle some cases
            if (desiredConfigFilePath[desiredConfigFilePath.Length - 1] == Path.DirectorySeparatorChar &&
                !Directory.Exists(desiredConfigFilePath))
                Directory.CreateDirectory(desiredConfigFilePath);

            // A directory path, whether it existed or was just created above, gets the fallback
            // file name appended.
            if (Directory.Exists(desiredConfigFilePath))
            {
                desiredConfigFilePath = Path.Combine(desiredConfigFilePath, fallbackConfigFileName);
            }
            else
            {
                string desiredDirectoryName = Path.GetDirectoryName(desiredConfigFilePath);

                if (!string.IsNullOrEmpty(desiredDirectoryName) &&
                    !Directory.Exists(desiredDirectoryName))
                {
                    // The created parent is made absolute, so a path like "sub/x.conf" becomes
                    // rooted under the current directory and skips the final relative-path
                    // resolution.
                    desiredDirectoryName = Path.GetFullPath(desiredDirectoryName);
                    Directory.CreateDirectory(desiredDirectoryName);

                    desiredConfigFilePath = Path.Combine(
                        desiredDirectoryName,
                        Path.GetFileName(desiredConfigFilePath));
                }
            }

            if (!Path.IsPathRooted(desiredConfigFilePath))
                desiredConfigFilePath = GetConfigFilePath(
                    desiredConfigFilePath);

            return desiredConfigFilePath;
        }

        public static string GetConfigFilePath(string configfileName)
        {
            return GetConfigFilePathForUserConfigFolder(
                configfileName, UserConfigFolder.GetFolder());
        }

        static string GetConfigFilePathForUserConfigFolder(
            string configfileName, string userConfigFolder)
        {
            string appConfigFilePath = Path.Combine(ApplicationLocation.GetAppPath(), configfileName);

            if (File.Exists(appConfigFilePath))
                return appConfigFilePath;

            return Path.Combine(userConfigFolder, configfileName);
        }
    }
}
