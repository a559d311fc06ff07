/*
 * Resolves the per-user configuration directory in this order: a custom path set through
 * InitializeCustomUserConfigFolder, then the PLASTIC_HOME variable, then a platform default named
 * after "plastic4". GetFolder and the sub-folder helpers create the directory they return if it is
 * missing. The custom path stays in a static field until ResetCustomUserConfigFolder clears it.
 */
using System;
using System.IO;
namespace Codice.Utils
{
    public static class UserConfigFolder
    {
        public const string LEGACY_CLOUD_DRIVE_CONFIG_SAVING_FOLDER_NAME = "unityclouddrive";
        public static void InitializeCustomUserConfigFolder(string path)
        {
            mCustomFolderPath = path;
        }
        
        public static void ResetCustomUserConfigFolder()
        {
            mCustomFolderPath = null;
        }

        /// <summary>
        /// The environment variable is read again on every call, and the returned directory is
        /// created if it does not exist.
        /// </summary>
        public static string GetFolder()
        {
            if (mCustomFolderPath != null)
            {
                CreateDirectoryIfNotExists(mCustomFolderPath);
                return mCustomFolderPath;
            }

            string folderInEnvironment = PlasticHomeEnvironmentVariable.GetValue();

            if (!string.IsNullOrEmpty(folderInEnvironment))
            {
                CreateDirectoryIfNotExists(folderInEnvironment);
                return folderInEnvironment;
            }
            return GetFolderForConfigSavingFolderName(PLASTIC_CONFIG_SAVING_FOLDER_NAME);
        }

        /// <summary>
        /// Returns the platform default without the custom path or PLASTIC_HOME and without
        /// creating the directory.
        /// </summary>
        public static string GetPlasticFolder()
        {
            return GetUserFolder(PLASTIC_CONFIG_SAVING_FOLDER_NAME);
        }

        public static string GetConfigFile(string fileName)
        {
            string folder = GetFolder();
            return Path.Combine(folder, fileName); 
        }

        /// <summary>
        /// The sub-folder is created under GetFolder()'s result before the file path is joined to
        /// it.
        /// </summary>
        public static string GetSubFolderFile(string subFolderName, string fileName)
        {
            string configDir = GetConfigDir(subFolderName);
            return Path.Combine(configDir, fileName);
        }

        public static string GetFolderForConfigSavingFolderName(string configSavingFolderName)
        {
            string userFolder = GetUserFolder(configSavingFolderName);

            CreateDirectoryIfNotExists(userFolder);
            
            return userFolder;
        }

        public static string GetUserFolder(string clientConfigSavingPath)
        {
            return GetUserFolderFromEnvironment(clientConfigSavingPath);
        }

        static string GetUserFolderFromEnvironment(string clientConfigSavingPath)
        {
            if (PlatformIdentifier.IsWindows())
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    clientConfigSavingPath);
            }

            // Outside Windows the folder is hidden under the home directory, e.g. "plastic4"
            // becomes ~/.plastic4, while Windows uses the local application data folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                GetNonWindowsPath(clientConfigSavingPath));
        }

        static string GetConfigDir(string dirName)
        {
            return GetDirFromBasePath(
                GetFolder(), dirName);
        }

        static string GetDirFromBasePath(
            string basePath,
            string dirName)
        {
            string dirPath = Path.Combine(basePath, dirName);

            CreateDirectoryIfNotExists(dirPath);

            return dirPath;
        }

        static string GetNonWindowsPath(string clientConfigSavingPath)
        {
            return string.Format(".{0}", clientConfigSavingPath);
        }

        /// <summary>
        /// Directory.CreateDirectory also creates any missing parent directories.
        /// </summary>
        static void CreateDirectoryIfNotExists(string folderPath)
        {
            if (Directory.Exists(folderPath))
                return;
            Directory.CreateDirectory(folderPath);
        }

        static string mCustomFolderPath = null;
        
        const string PLASTIC_CONFIG_SAVING_FOLDER_NAME = "plastic4";
    }
}
