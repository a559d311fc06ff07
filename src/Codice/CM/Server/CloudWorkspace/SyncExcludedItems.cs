using System;

using Codice.CM.Common.Merge;

namespace Codice.CM.Server.CloudWorkspace
{
    /// <summary>
    /// Paths that a workbench never syncs: the folders the Unity editor writes below each Unity
    /// project root (UnityProjectRootFolders.IsToolWrittenFolder), ProjectSettings aside, since
    /// that one belongs to the project.
    /// </summary>
    internal static class SyncExcludedItems
    {
        internal static readonly DiffExcludedPaths Paths = new DiffExcludedPaths(
            Array.Empty<string>(),
            new string[] { "Library", "UserSettings", "Temp", "Logs", "obj" },
            StringComparison.OrdinalIgnoreCase);
    }
}
