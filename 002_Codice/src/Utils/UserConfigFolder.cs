/*
 * Works out the per-user configuration folder and builds file and subfolder paths under it,
 * creating each folder on disk before returning it. GetFolder chooses the base in this order: a
 * custom path set through InitializeCustomUserConfigFolder, then the PLASTIC_HOME value, then a
 * platform folder under the user's profile. The custom path stays in a static field until
 * ResetCustomUserConfigFolder clears it. GetConfigFile and GetSubFolderFile both resolve through
 * GetFolder, so they follow the same choice.
 */
using System;
using System.IO;

using Codice.Utils;

namespace Codice.Utils
{
    public static class UserConfigFolder
    {
        const string PLASTIC_CONFIG_SAVING_FOLDER_NAME = "plastic4";
        public const string LEGACY_CLOUD_DRIVE_CONFIG_SAVING_FOLDER_NAME = "unityclouddrive";

        /// <summary>
        /// Any non-null value, including an empty string, counts as an override, because GetFolder
        /// only tests for null.
        /// </summary>
        public static void InitializeCustomUserConfigFolder(string path)
        {
            mCustomFolderPath = path;
        }

        public static void ResetCustomUserConfigFolder()
        {
            mCustomFolderPath = null;
        }

        public static string GetFolder()
        {
            if (mCustomFolderPath != null)
            {
                CreateDirectoryIfNotExists(mCustomFolderPath);
                return mCustomFolderPath;
            }

            string plcHome = PlasticHomeEnvironmentVariable.GetValue();

            if (!string.IsNullOrEmpty(plcHome))
            {
                CreateDirectoryIfNotExists(plcHome);
                return plcHome;
            }

            return GetFolderForConfigSavingFolderName(PLASTIC_CONFIG_SAVING_FOLDER_NAME);
        }

        /// <summary>
        /// Unlike GetFolder, this ignores the custom path and PLASTIC_HOME, and it does not create
        /// the folder.
        /// </summary>
        public static string GetPlasticFolder()
        {
            return GetUserFolder(PLASTIC_CONFIG_SAVING_FOLDER_NAME);
        }

        public static string GetConfigFile(string fileName)
        {
            return Path.Combine(GetFolder(), fileName);
        }

        public static string GetSubFolderFile(string subFolderName, string fileName)
        {
            return Path.Combine(GetConfigDir(subFolderName), fileName);
        }

        public static string GetFolderForConfigSavingFolderName(
            string configSavingFolderName)
        {
            string configFolder = GetUserFolder(configSavingFolderName);

            CreateDirectoryIfNotExists(configFolder);

            return configFolder;
        }

        public static string GetUserFolder(string clientConfigSavingPath)
        {
            return GetUserFolderFromEnvironment(clientConfigSavingPath);
        }

        /// <summary>
        /// On Windows the name goes under local application data, so plastic4 becomes
        /// LocalAppData\plastic4. Elsewhere it goes under the user profile with a leading dot added
        /// by GetNonWindowsPath, so it becomes ~/.plastic4, which Unix-like systems treat as
        /// hidden.
        /// </summary>
        static string GetUserFolderFromEnvironment(string clientConfigSavingPath)
        {
            if (PlatformIdentifier.IsWindows())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    clientConfigSavingPath);
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                GetNonWindowsPath(clientConfigSavingPath));
        }

        /// <summary>
        /// The base comes from GetFolder, so the subfolder is created inside whichever base wins
        /// there.
        /// </summary>
        static string GetConfigDir(string dirName)
        {
            return GetDirFromBasePath(GetFolder(), dirName);
        }

        static string GetDirFromBasePath(string basePath, string dirName)
        {
            string result = Path.Combine(basePath, dirName);
            CreateDirectoryIfNotExists(result);
            return result;
        }

        static string GetNonWindowsPath(string clientConfigSavingPath)
        {
            return string.Format(".{0}", clientConfigSavingPath);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent folders along the path.
        /// </summary>
        static void CreateDirectoryIfNotExists(string folderPath)
        {
            if (Directory.Exists(folderPath))
                return;

            Directory.CreateDirectory(folderPath);
        }

        static string mCustomFolderPath;
    }
}
