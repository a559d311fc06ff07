/*
 * Classifies one folder name as either of two imported-content folders or one of six tool-written
 * folders. The caller picks case sensitivity through the comparison.
 */
using System;

namespace Codice.CM.Server.UnityProject
{
    internal static class UnityProjectRootFolders
    {
        /// <summary>
        /// Only whole names match, so "Assets/Scripts" or "Asset" return false. With
        /// StringComparison.OrdinalIgnoreCase, "assets" returns true.
        /// </summary>
        internal static bool IsImportedFolder(
            ReadOnlySpan<char> name, StringComparison comparison)
        {
            return name.Equals("Assets".AsSpan(), comparison) ||
                   name.Equals("Packages".AsSpan(), comparison);
        }

        internal static bool IsToolWrittenFolder(
            ReadOnlySpan<char> name, StringComparison comparison)
        {
            return name.Equals("Library".AsSpan(), comparison) ||
                   name.Equals("ProjectSettings".AsSpan(), comparison) ||
                   name.Equals("UserSettings".AsSpan(), comparison) ||
                   name.Equals("Temp".AsSpan(), comparison) ||
                   name.Equals("Logs".AsSpan(), comparison) ||
                   name.Equals("obj".AsSpan(), comparison);
        }
    }
}
