using System.IO;
using System.Collections.Generic;

using Codice.CM.Common.Util;
using Codice.Utils;

namespace Codice.Client.Common
{
    /// <summary>
    /// Check symlinks and solve them. A symlink pointing to another symlink is also solved
    /// (infinite cycles or loops are avoided)
    /// </summary>
    public static class SolveSymlinks
    {
        /// <summary>
        /// Solve the path. For all elements that are symlinks, replace them with their respective targets.
        /// If the last element is a symlink, it is only replaced when <param name="solveLastElement"/> is true
        /// </summary>
        public static string FullPath(ISolveSymlinks solveSymlinks, string path, bool solveLastElement)
        {
            // A bare root such as "/" or "C:\" has nothing to solve.
            if (path.Length <= GetRootPathLength(path))
                return path;

            var fullPath = path;
            // Every rewritten path is recorded. A repeat means a cycle, and the original input is
            // then returned unchanged.
            var visited = new HashSet<string>(PathHelper.GetPathComparer());

            while (true)
            {
                // Each prefix ending before a separator is tested as a link. For example, "/a/b/c"
                // with /a -> /x becomes "/x/b/c", and the scan restarts from the root.
                for (int i = GetRootPathLength(fullPath); i < fullPath.Length; i++)
                {
                    if (fullPath[i] != Path.DirectorySeparatorChar)
                        continue;

                    // Solving a directory
                    string directory = fullPath.Substring(0, i);
                    if (!TrySolveFinalPath(solveSymlinks, ref directory))
                        continue;

                    // A symlink was pointing to a directory, continue
                    fullPath = Path.Combine(directory, fullPath.Substring(i + 1));

                    if (!visited.Add(fullPath))
                    {
                        // Infinite cycle, return without solving
                        return path;
                    }

                    // Restart the cycle
                    i = GetRootPathLength(fullPath);
                }

                // When false, a link in last position is returned as is.
                if (!solveLastElement)
                    break;

                // Directories have been solved, solve final element
                if (TrySolveFinalPath(solveSymlinks, ref fullPath))
                {
                    // Further directory elements may be pointing to symlinks
                    if (!visited.Add(fullPath))
                    {
                        // Infinite cycle, return the original path
                        return path;
                    }

                    // The solved last element may lead through further links, so the whole path is
                    // scanned again.
                    continue;
                }

                break;
            }

            return fullPath;
        }

        /// <summary>
        /// Solve the path. If it is a symlink, replace it with the target. If the target is itself a symlink,
        /// continue replacing recursively. The target never contains symlinks, only the final path is a direct target
        /// </summary>
        internal static bool TrySolveFinalPath(ISolveSymlinks solveSymlinks, ref string path)
        {
            string target;
            string finalPath;

            if (!TryGetTargetAndSolveFinalPath(solveSymlinks, path, out target, out finalPath))
                return false;

            path = finalPath;
            return true;
        }

        /// <summary>
        /// Solve the path as in <see cref="TrySolveFinalPath"/> but also return the target of the symlink
        /// if not null
        /// </summary>
        public static bool TryGetTargetAndSolveFinalPath(
            ISolveSymlinks solveSymlinks, string path, out string target, out string finalPath)
        {
            // A null target means path is not a link, and the outputs are then null.
            target = solveSymlinks.GetSymlinkTarget(path);

            if (target == null)
            {
                finalPath = null;
                return false;
            }

            // Relative targets resolve against the link's parent. A rooted target replaces it,
            // since Path.Combine drops the first part then. For example, /a/link -> ../b gives
            // /a/../b, canonised to /b.
            finalPath = Path.Combine(Path.GetDirectoryName(path), target);
            finalPath = CanonizePath(finalPath);

            // The target could be a symlink
            if (!solveSymlinks.IsSymlink(finalPath) || PathHelper.IsSamePath(path, finalPath))
                return true;

            // If we only return that the target is true, we may end up with an infinite loop.
            // For example: "mountpointA" -> "rootA" -> "mountpointB" -> "rootB" ->
            // -> "rootA"
            // In the latter example we would detect that "rootA" -> "mountpointB" is a symlink
            // but then we would still return "mountpointB" -> "rootB" -> "rootA" which is not
            // actually the target

            var visited = new HashSet<string>(PathHelper.GetPathComparer());
            // Visit both the target and the final path
            // If the target path is already visited we may have detected a loop
            visited.Add(path);
            // Seeding both ends lets a chain that returns to its start stop at once.
            visited.Add(finalPath);

            // The target is also a mount point
            while ((target = solveSymlinks.GetSymlinkTarget(finalPath)) != null)
            {
                // The chain is followed until a non-link or a repeat. On a repeat, finalPath is
                // the repeated path and true is still returned.
                finalPath = Path.Combine(Path.GetDirectoryName(finalPath), target);
                finalPath = CanonizePath(finalPath);

                // External cycle, return to avoid infinite loop
                if (!visited.Add(finalPath))
                    break;
            }

            return true;
        }

        /// <summary>
        /// A new solver is built on every call, chosen by the current platform.
        /// </summary>
        internal static ISolveSymlinks BuildPlatformSolveSymlinks()
        {
            if (PlatformIdentifier.IsWindows())
                return new SolveWindowsSymlink();

            return new SolveUnixSymlink();
        }

        /// <summary>
        /// Trailing slashes are dropped so the visited sets and IsSamePath compare equal forms.
        /// </summary>
        static string CanonizePath(string path)
        {
            path = Path.GetFullPath(path);
            path = PathHelper.RemoveLastSlash(path, Path.DirectorySeparatorChar);
            return path;
        }

        /// <summary>
        /// A path whose second character is ':' has a 3-character root like "C:\". Everything else
        /// is treated as Unix with root "/".
        /// </summary>
        static int GetRootPathLength(string path)
        {
            if (IsWindowsPath(path))
                return WINDOWS_ROOT_LENGTH;
            return UNIX_ROOT_LENGTH;
        }

        static bool IsWindowsPath(string path)
        {
            return path.Length > 2 && path[1] == ':';
        }

        const int WINDOWS_ROOT_LENGTH = 3;
        const int UNIX_ROOT_LENGTH = 1;

        class SolveWindowsSymlink : ISolveSymlinks
        {
            bool ISolveSymlinks.IsSymlink(string path)
            {
                return WindowsPlatform.IsMountPointOrWindowsSymlink(path);
            }

            string ISolveSymlinks.GetSymlinkTarget(string path)
            {
                return WindowsPlatform.GetSubstitutionName(path);
            }
        }

        class SolveUnixSymlink : ISolveSymlinks
        {
            bool ISolveSymlinks.IsSymlink(string path)
            {
                return LinuxPlatform.IsSymlink(path);
            }

            string ISolveSymlinks.GetSymlinkTarget(string path)
            {
                return LinuxPlatform.GetUnixSymlinkTarget(path);
            }
        }
    }
}
