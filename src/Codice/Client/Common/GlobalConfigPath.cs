/*
 * Derives folder names under the user config folder's "globalconfig" directory, where global
 * configuration is kept per server and repository. A server folder is the server string with its
 * separators replaced by underscores. It is prefixed with "project@" only when the repository name
 * yields a cloud project that the server reports as a project-type repository.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class GlobalConfigPath
    {
        public const string ALLREPOS_FOLDER_NAME = "allrepos";
        public const string WORKSPACE_TREE_FOLDER_NAME = "workspacetree";

        const string GLOBAL_CONFIG_FOLDER_NAME = "globalconfig";
        const char PORT_SEPARATOR = ':';
        const string SSL_SEPARATOR = "://";

        public static string GetGlobalConfigWorkspaceBasePath()
        {
            return Path.Combine(UserConfigFolder.GetFolder(), GLOBAL_CONFIG_FOLDER_NAME);
        }

        public static string GetServerConfigWorkspacePath(string serverFolder)
        {
            return Path.Combine(GetGlobalConfigWorkspaceBasePath(),
                serverFolder);
        }

        public static string GetServerFolder(RepositorySpec repSpec)
        {
            string serverPath = repSpec.Server
                .Replace(SSL_SEPARATOR, "_")
                .Replace(PORT_SEPARATOR, '_');

            string projectName = null;
            if (!TryGetProjectName(repSpec, out projectName))
                return serverPath;

            // With a confirmed project named "proj", the folder is "proj@ssl_host_8087".
            return string.Format("{0}@{1}",
                projectName, serverPath);
        }

        public static string GetRepositoryFolder(string repository)
        {
            // "team/repo" becomes "team-repo".
            return repository.Replace('/', '-');
        }

        static bool TryGetProjectName(
            RepositorySpec repSpec, out string projectName)
        {
            projectName = CloudProject.
                GetProjectName(repSpec.Name);

            if (string.IsNullOrEmpty(projectName))
                return false;

            // Any failure while reaching the server or reading the repository is swallowed, so the
            // folder falls back to the bare server name.
            try
            {
                RepositoryInfo repInfo = CmConnection.Get().
                    GetRepositoryHandler(repSpec.Server).
                    GetRepositoryInfo(projectName);

                return repInfo.Type == RepositoryType.Project;
            }
            catch (Exception) { }

            return false;
        }
    }
}
