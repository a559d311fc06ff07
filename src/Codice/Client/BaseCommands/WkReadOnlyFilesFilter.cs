/*
 * Tells whether a workspace file should be set read-only by matching its path against
 * readonly.conf patterns from the workspace, install and global configuration locations.
 */
using System.Xml.Serialization;

using Codice.CM.Common.Matcher;

using Codice.Client.BaseCommands.Config;

namespace Codice.Client.BaseCommands
{
    public class WkReadOnlyFilesFilter : SingleWorkspacePathMatcher
    {
        WkReadOnlyFilesFilter(IGlobalConfig globalConfig, bool bAllowDownloadGlobalConfigFromServer)
            : base(globalConfig, PATTERN_FILE_NAME, bAllowDownloadGlobalConfigFromServer)
        {
        }

        /// <summary>
        /// The constructor is private, so every instance comes from here already initialized for
        /// the workspace.
        /// </summary>
        public static WkReadOnlyFilesFilter CreateForWorkspace(
            IGlobalConfig globalConfig,
            Codice.CM.Common.WorkspaceInfo wkInfo,
            bool bAllowDownloadGlobalConfigFromServer)
        {
            WkReadOnlyFilesFilter filter = new WkReadOnlyFilesFilter(globalConfig, bAllowDownloadGlobalConfigFromServer);
            filter.Initialize(wkInfo);
            return filter;
        }

        public bool SetAsReadOnly(string fullPath)
        {
            return Match(fullPath);
        }

        public static string PATTERN_FILE_NAME = "readonly.conf";
    }
}
