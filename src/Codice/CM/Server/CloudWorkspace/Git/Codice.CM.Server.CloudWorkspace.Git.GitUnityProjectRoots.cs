/*
 * Finds Unity project roots in repository-relative, '/'-separated paths. A directory counts as a
 * root only when it holds both ProjectSettings/ProjectVersion.txt and
 * ProjectSettings/ProjectSettings.asset. A root is then dropped when its first folder below
 * another root is imported or tool-written. The same file builds exclusion lists by joining
 * repository-level paths with per-root relative paths, and tests paths against them by
 * whole-segment prefix. A byte-span variant spots marker paths with ASCII case-insensitive
 * matching, whatever comparison other methods use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Codice.CM.Server.UnityProject;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    /// <summary>
    /// Detects Unity project roots.
    /// </summary>
    internal static class GitUnityProjectRoots
    {
        /// <summary>
        /// Takes the paths to files or directories, and returns the relative paths
        /// of those that are Unity project roots.
        /// </summary>
        internal static List<string> FromPaths(
            IEnumerable<string> paths,
            StringComparison comparison)
        {
            // Roots that lie inside an imported or tool-written folder of another
            // project are skipped: they may pass the marker heuristic but are not
            // projects in their own right.
            HashSet<string> projectRoots = GetDirsWithProjectMarkers(paths, comparison);

            List<string> outputDirs = new List<string>(projectRoots.Count);
            // Roots are checked against the full set, so the result does not depend on set order.
            foreach (string path in projectRoots)
            {
                if (IsInsideAFolderNotSearchedOfAnotherProject(
                    path, projectRoots, comparison))
                {
                    continue;
                }

                outputDirs.Add(path);
            }

            return outputDirs;
        }

        /// <summary>
        /// Takes the path to a file or directory, and returns true if it is
        /// a Unity project path marker.
        /// </summary>
        internal static bool IsProjectMarkerPath(ReadOnlySpan<byte> path)
        {
            // Unlike FromPaths, this matches either marker alone and gives no root, so a single
            // marker is enough for true.
            return IsProjectSettingsFile(path, "ProjectVersion.txt") ||
                IsProjectSettingsFile(path, "ProjectSettings.asset");
        }

        /// <summary>
        /// Takes the base excluded paths and returns a new list that also holds
        /// the provided folders below each Unity project root.
        /// </summary>
        internal static List<string> BuildExcludedPaths(
            IReadOnlyList<string> relativeToRoot,
            IReadOnlyList<string> relativeToUnityProjectRoots,
            IReadOnlyCollection<string> unityProjectRoots)
        {
            // Example: root "Game" and relative "Library" add "Game/Library". A root of "" adds
            // just "Library".
            List<string> excludedPaths = new List<string>(relativeToRoot);
            foreach (string projectRoot in unityProjectRoots)
            {
                foreach (string relativeToUnityProjectRoot in relativeToUnityProjectRoots)
                {
                    excludedPaths.Add(
                        CombinePath(projectRoot, relativeToUnityProjectRoot));
                }
            }
            return excludedPaths;
        }

        /// <summary>
        /// Takes the excluded paths and returns true if the provided path
        /// matches one of these paths.
        /// </summary>
        internal static bool IsExcluded(
            string path,
            IReadOnlyList<string> excludedPaths,
            StringComparison comparison)
        {
            // An excluded path excludes itself and everything below it.
            ReadOnlySpan<char> candidatePath = path.AsSpan();
            for (int i = 0; i < excludedPaths.Count; ++i)
            {
                // The first match wins. With an empty list the path is never excluded.
                if (IsSameOrBelow(candidatePath, excludedPaths[i], comparison))
                    return true;
            }

            return false;
        }

        static HashSet<string> GetDirsWithProjectMarkers(
            IEnumerable<string> paths, StringComparison comparison)
        {
            StringComparer comparer = StringComparer.FromComparison(comparison);
            // Both sets use the caller's comparison, so marker names and roots match
            // case-insensitively when it is case-insensitive.
            HashSet<string> projectVersions = new HashSet<string>(comparer);
            HashSet<string> projectSettings = new HashSet<string>(comparer);
            foreach (string path in paths)
            {
                if (TryGetProjectRoot(path, "ProjectVersion.txt", comparison, out string projectRoot))
                {
                    projectVersions.Add(projectRoot);
                }
                else if (TryGetProjectRoot(path, "ProjectSettings.asset", comparison, out projectRoot))
                {
                    // A path ending in ProjectVersion.txt is never also checked for
                    // ProjectSettings.asset, because one path cannot end in both.
                    projectSettings.Add(projectRoot);
                }
            }

            // Only directories that have both markers are kept. Example:
            // "Game/ProjectSettings/ProjectVersion.txt" and
            // "Game/ProjectSettings/ProjectSettings.asset" give "Game". The same pair without
            // "Game/" gives the root "".
            projectVersions.IntersectWith(projectSettings);
            return projectVersions;
        }

        static bool TryGetProjectRoot(
            string path,
            string markerFileName,
            StringComparison comparison,
            [NotNullWhen(true)] out string? projectRoot)
        {
            projectRoot = null;
            ReadOnlySpan<char> pathWithoutMarker;
            if (!TryGetParent(path.AsSpan(), markerFileName, comparison, out pathWithoutMarker))
                return false;

            ReadOnlySpan<char> parent;
            if (!TryGetParent(pathWithoutMarker, "ProjectSettings", comparison, out parent))
                return false;

            // An empty parent gives "" as the root, which is the repository root.
            projectRoot = parent.ToString();
            return true;
        }

        static bool TryGetParent(
            ReadOnlySpan<char> path,
            string name,
            StringComparison comparison,
            out ReadOnlySpan<char> parent)
        {
            // Example: "A/XProjectSettings" ends with "ProjectSettings", but index 18-15-1=2 holds
            // 'X', not '/', so the match is rejected. Whole names are required.
            parent = ReadOnlySpan<char>.Empty;
            if (!path.EndsWith(name.AsSpan(), comparison))
                return false;

            // A path that equals the name has the repository root as its parent, returned as an
            // empty span.
            if (path.Length == name.Length)
                return true;

            int parentLength = path.Length - name.Length - 1;
            if (path[parentLength] != '/')
                return false;

            parent = path.Slice(0, parentLength);
            return true;
        }

        static bool IsProjectSettingsFile(
            ReadOnlySpan<byte> path, string fileName)
        {
            return TryGetAsciiParent(path, fileName, out ReadOnlySpan<byte> parent) &&
                TryGetAsciiParent(parent, "ProjectSettings", out _);
        }

        static bool TryGetAsciiParent(
            ReadOnlySpan<byte> path,
            string asciiName,
            out ReadOnlySpan<byte> parent)
        {
            parent = ReadOnlySpan<byte>.Empty;
            if (!EndsWithAsciiIgnoringCase(path, asciiName))
                return false;

            if (path.Length == asciiName.Length)
                return true;

            int parentLength = path.Length - asciiName.Length - 1;
            // 0x2F is '/', so matching works on whole path segments as in TryGetParent.
            if (path[parentLength] != 0x2F)
                return false;

            parent = path.Slice(0, parentLength);
            return true;
        }

        static bool EndsWithAsciiIgnoringCase(
            ReadOnlySpan<byte> path, string asciiName)
        {
            if (path.Length < asciiName.Length)
                return false;

            ReadOnlySpan<byte> suffix = path.Slice(path.Length - asciiName.Length);
            for (int i = 0; i < asciiName.Length; ++i)
            {
                if (ToLowerAscii(suffix[i]) != ToLowerAscii(asciiName[i]))
                    return false;
            }

            return true;
        }

        static int ToLowerAscii(int c)
        {
            // Only 'A'..'Z' change, for example 'P' (0x50) becomes 'p' (0x70). Other bytes,
            // including non-ASCII ones, compare unchanged.
            return c >= 'A' && c <= 'Z' ? c + 0x20 : c;
        }

        static bool IsInsideAFolderNotSearchedOfAnotherProject(
            string projectRoot,
            HashSet<string> projectRoots,
            StringComparison comparison)
        {
            // The root itself is skipped because a path is never below itself.
            foreach (string otherProjectRoot in projectRoots)
            {
                ReadOnlySpan<char> relativePath;
                if (!TryGetRelativePath(
                    projectRoot.AsSpan(), otherProjectRoot, comparison, out relativePath))
                {
                    continue;
                }

                // Only the first folder under the other root is tested. Example: root "A/X/B"
                // under root "A" tests "X".
                if (IsFolderNotSearched(GetFirstName(relativePath), comparison))
                    return true;
            }

            return false;
        }

        static bool IsFolderNotSearched(
            ReadOnlySpan<char> name, StringComparison comparison)
        {
            return UnityProjectRootFolders.IsImportedFolder(name, comparison) ||
                UnityProjectRootFolders.IsToolWrittenFolder(name, comparison);
        }

        static bool TryGetRelativePath(
            ReadOnlySpan<char> path,
            string dir,
            StringComparison comparison,
            out ReadOnlySpan<char> relativePath)
        {
            relativePath = ReadOnlySpan<char>.Empty;
            // An empty dir is the repository root, and every non-empty path lies below it.
            if (dir.Length == 0)
            {
                relativePath = path;
                return path.Length > 0;
            }

            if (!IsBelow(path, dir, comparison))
                return false;

            // Skips dir and its '/' so the result starts at the first name below dir.
            relativePath = path.Slice(dir.Length + 1);
            return true;
        }

        static bool IsSameOrBelow(ReadOnlySpan<char> path, string dir, StringComparison comparison)
        {
            // Equal lengths can only mean the same path, so equality alone decides.
            if (path.Length != dir.Length)
                return IsBelow(path, dir, comparison);

            return path.Equals(dir.AsSpan(), comparison);
        }

        static bool IsBelow(ReadOnlySpan<char> path, string dir, StringComparison comparison)
        {
            // Checking for '/' at dir.Length stops "Assets2" from counting as below "Assets".
            return path.Length > dir.Length &&
                path[dir.Length] == '/' &&
                path.StartsWith(dir.AsSpan(), comparison);
        }

        static string CombinePath(string dir, string path)
        {
            // A dir of "" avoids a leading '/'.
            return dir.Length == 0 ? path : dir + "/" + path;
        }

        static ReadOnlySpan<char> GetFirstName(ReadOnlySpan<char> path)
        {
            int separator = path.IndexOf('/');
            // "X/B" gives "X", and a path with no '/' is returned whole.
            return separator < 0 ? path : path.Slice(0, separator);
        }
    }
}
