/*
 * Provides a no-op IGlobalConfig singleton. The testing and app toggles do nothing, global
 * configuration is always reported unavailable, no download happens, and both file-name lookups
 * return null for any repository or workspace.
 */
using Codice.CM.Common;
using Codice.CM.Common.Mount;
using Codice.Utils;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands.Config
{
    public class GlobalConfig : IGlobalConfig
    {
        /// <summary>
        /// The private constructor makes this field the only instance.
        /// </summary>
        public static readonly IGlobalConfig Instance = new GlobalConfig();

        GlobalConfig()
        {
        }

        void IGlobalConfig.EnableForTesting()
        {
        }

        void IGlobalConfig.DisableForTesting()
        {
        }

        void IGlobalConfig.DisableForApp()
        {
        }

        bool IGlobalConfig.IsGlobalConfigAvailable(RepositorySpec repSpec)
        {
            return false;
        }

        void IGlobalConfig.DownloadGlobalConfigIfNeeded(RepositorySpec repSpec)
        {
        }

        string IGlobalConfig.GetGlobalConfigFileNameForRepository(
            RepositorySpec repSpec, string folderName, string configFile,
            bool bAllowDownloadFromServer)
        {
            return null;
        }

        string IGlobalConfig.GetGlobalConfigFileNameForWorkspace(
            WorkspaceInfo wkInfo, string folderName, string configFile,
            bool bAllowDownloadFromServer)
        {
            return null;
        }
    }
}
