using System.IO;

namespace HalBot.Configuration
{
    /// <summary>
    /// Every tool file lives in the "config" folder under the given base path.
    /// </summary>
    internal static class ToolConfig
    {
        internal static string GetHalBotLogConfigFile(string basePath)
        {
            return GetConfigFilePath(basePath, LOG_CONFIG_FILE);
        }

        internal static string GetBranchesFile(string basePath)
        {
            return GetConfigFilePath(basePath, BRANCHES_FILE);
        }

        internal static string GetReviewsFile(string basePath)
        {
            return GetConfigFilePath(basePath, REVIEWS_FILE);
        }

        /// <summary>
        /// Gets the 'config' folder used by HalBot to store the configuration files.
        /// </summary>
        /// <param name="basePath">The base path under which the 'config' folder is located.
        /// </param>
        internal static string GetConfigDirectory(string basePath)
        {
            return Path.Combine(basePath, CONFIG_FOLDER_NAME);
        }

        /// <summary>
        /// "/srv/halbot" with "branches.txt" gives "/srv/halbot/config/branches.txt".
        /// </summary>
        static string GetConfigFilePath(string basePath, string configfile)
        {
            return Path.Combine(GetConfigDirectory(basePath), configfile);
        }

        const string BRANCHES_FILE = "branches.txt";
        const string REVIEWS_FILE = "reviews.txt";
        const string LOG_CONFIG_FILE = "halbot.log.conf";
        const string CONFIG_FOLDER_NAME = "config";
    }
}
