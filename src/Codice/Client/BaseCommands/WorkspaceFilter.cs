/*
 * Helpers shared by the matchers: creating an empty Filter that compares paths the way the current
 * platform does, and locating configuration files by name.
 */
using Codice.CM.Common.Matcher;

using Codice.Client.Common;
using Codice.Client.BaseCommands.Config;
using Codice.Utils;

namespace Codice.Client.BaseCommands
{
    public static class WorkspaceFilter
    {
        public static Filter GetNewFilter()
        {
            return new Filter(
                PathHelper.GetPathComparer(),
                PathHelper.GetPathComparison(),
                PlatformIdentifier.IsWindows());
        }

        internal static string GetWorkspaceConfigurationFile(string wkPath, string fileName)
        {
            // No workspace path means no workspace file, and callers treat null as nothing to
            // load.
            if (string.IsNullOrEmpty(wkPath))
                return null;

            return System.IO.Path.Combine(wkPath, fileName);
        }

        internal static string GetInstallConfigurationFile(string fileName)
        {
            return ConfigFileLocation.GetConfigFilePath(fileName);
        }
    }
}
