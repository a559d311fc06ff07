/*
 * Resolves global configuration for a repository or a workspace. It checks availability, downloads
 * when needed, and maps a directory plus config file name to a file name. Testing and app switches
 * turn it off or back on.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Config
{
    public interface IGlobalConfig
    {
        void DisableForTesting();

        void EnableForTesting();

        void DisableForApp();

        bool IsGlobalConfigAvailable(RepositorySpec repSpec);

        void DownloadGlobalConfigIfNeeded(RepositorySpec repSpec);

        /// <summary>
        /// bAllowDownloadFromServer decides whether this lookup may fetch from the server; the
        /// workspace variant takes the same flag.
        /// </summary>
        string GetGlobalConfigFileNameForRepository(
            RepositorySpec repSpec,
            string directoryName,
            string configFileName,
            bool bAllowDownloadFromServer);

        string GetGlobalConfigFileNameForWorkspace(
            WorkspaceInfo wkInfo,
            string directoryName,
            string configFileName,
            bool bAllowDownloadFromServer);
    }
}
