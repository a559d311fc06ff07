/*
 * Platform-dependent path handling: normalizes paths to absolute form, resolves symlinks, checks
 * that the edition allows the running OS, and finds the home directory. Most methods branch on
 * PlatformIdentifier.IsWindows and delegate to WindowsPlatform, LinuxPlatform or SolveSymlinks. On
 * Windows, symlink solving in GetPath happens only when client configuration enables it. A static
 * test home path overrides GetHomePath until it is cleared.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.ConfigureHelper;
using Codice.Utils;
using Codice.Utils.Unix;
using Codice.CM.Common.Util;

namespace Codice.Client.Common
{
    public class Platform
    {
        /// <summary>
        /// The override is process-wide static state, so tests must call CleanHomePathForTesting
        /// afterwards.
        /// </summary>
        public static void InitHomePathForTesting(string homePath)
        {
            mTestHomePath = homePath;
        }

        public static void CleanHomePathForTesting()
        {
            mTestHomePath = null;
        }

        /// <summary>
        /// Resolves symlinks in every element, including the last; GetSymLinkPath leaves the last
        /// element unsolved, and GetSymlinkPathAndPreserveName also passes preserveName through to
        /// WindowsPlatform.
        /// </summary>
        public static string GetPath(string path)
        {
            return GetPath(path, false, true);
        }

        public static string GetSymLinkPath(string path)
        {
            return GetPath(path, false, false);
        }

        public static string GetSymlinkPathAndPreserveName(string path)
        {
            return GetPath(path, true, false);
        }

        /// <summary>
        /// A bare "C:" skips GetAbsolutePath, since Path.GetFullPath would resolve it to the
        /// current directory on that drive rather than its root.
        /// </summary>
        static string GetPath(string path, bool preserveName, bool solveLastElement)
        {
            if (path == null)
                return null;

            if (IsWindowsVolumeSpecifier(path))
            {
                path = path + Path.DirectorySeparatorChar;
            }
            else
            {
                path = GetAbsolutePath(path);
                path = PathHelper.RemoveLastSlash(path, Path.DirectorySeparatorChar);
            }

            ISolveSymlinks solveSymlinks = SolveSymlinks.BuildPlatformSolveSymlinks();

            // On Unix the solved path is returned directly; only Windows goes through
            // GetRealPathOnDisk.
            if (!PlatformIdentifier.IsWindows())
            {
                /*
                 * Solving symlinks on Unix even when solveLastElement is false is safe because Unix shells,
                 * when performing a path lookup, traverse symlinks "silently" (without using any kind of
                 * pathname canonization) for all path components but the last. The latter is only traversed
                 * if it is explicitly preceded by a trailing slash.
                 */
                return SolveSymlinks.FullPath(solveSymlinks, path, solveLastElement);
            }

            if (ClientConfig.Get().IsSymlinkSupportEnabledOnWindows())
            {
                path = SolveSymlinks.FullPath(solveSymlinks, path, solveLastElement);
            }

            return WindowsPlatform.GetRealPathOnDisk(path, preserveName);
        }

        public static void CheckOSIsAllowed()
        {
            bool isCapabilityAllowed;

            if (PlatformIdentifier.IsWindows())
            {
                isCapabilityAllowed = EditionManager.Get().CheckCapability(
                    EnumEditionCapabilities.Windows);
            }
            else
            {
                isCapabilityAllowed = EditionManager.Get().CheckCapability(
                    EnumEditionCapabilities.OtherOS);
            }

            // Throws CmException "INVALID_OS" when the edition lacks the capability for the
            // running OS.
            if (!isCapabilityAllowed)
                throw new CmException("INVALID_OS");
        }

        public static string BuildFullPath(string itemPath, string itemName)
        {
            // If RootDir is specified, Path.Combine ignores ItemPath.
            itemPath = PathHelper.RemoveLastSlash(itemPath, Path.DirectorySeparatorChar);

            if (itemName == string.Empty)
            {
                return itemPath;
            }

            // If stripping the slash left a bare drive such as "C:", the separator is restored so
            // Path.Combine gives "C:\name" and not the drive-relative "C:name".
            itemPath = FixWindowsRootVolumePath.Fix(itemPath);

            return Path.Combine(itemPath, itemName);
        }

        public static bool IsUnixAndSymlink(string path)
        {
            return !PlatformIdentifier.IsWindows() && LinuxPlatform.IsSymlink(path);
        }

        public static bool IsSymlink(string path)
        {
            if (PlatformIdentifier.IsWindows())
                return WindowsPlatform.IsMountPointOrWindowsSymlink(path);

            return LinuxPlatform.IsSymlink(path);
        }

        public static string GetSymlinkTarget(string path)
        {
            if (PlatformIdentifier.IsWindows())
                return WindowsPlatform.GetSubstitutionName(path);

            return LinuxPlatform.GetUnixSymlinkTarget(path);
        }

        public static bool TryResolveSymlinkFinalPath(ref string path)
        {
            // Returns false without changing path when SymlinkSupport.IsUnixOrEnabled is false.
            if (!SymlinkSupport.IsUnixOrEnabled())
                return false;

            ISolveSymlinks solveSymlinks = SolveSymlinks.BuildPlatformSolveSymlinks();
            return SolveSymlinks.TrySolveFinalPath(solveSymlinks, ref path);
        }

        public static bool TryGetSymlinkTargetAndResolveFinalPath(
            string path, out string target, out string finalPath)
        {
            ISolveSymlinks solveSymlinks = SolveSymlinks.BuildPlatformSolveSymlinks();
            return SolveSymlinks.TryGetTargetAndSolveFinalPath(
                solveSymlinks, path, out target, out finalPath);
        }


        public static string GetHomePath()
        {
            // On Windows the result combines the HOMEDRIVE and HOMEPATH variables; elsewhere it is
            // HOME, which is null if unset.
            if (mTestHomePath != null)
                return mTestHomePath;

            bool isWindows = Utils.PlatformIdentifier.IsWindows();
            if (isWindows)
            {
                // Support hard drive-relative paths
                // ("%HOMEDRIVE%%HOMEPATH%" can have weird results on Windows 7,
                // see https://msdn.microsoft.com/en-us/library/system.environment.getfolderpath.aspx)
                return Environment.ExpandEnvironmentVariables(
                    "%HOMEDRIVE%%HOMEPATH%");
            }

            return Environment.GetEnvironmentVariable("HOME");
        }

        public static bool PathIsContainedOnExcludingItself(string path, string basePath)
        {
            // The path's last element is left unsolved while the base is fully solved; equal paths
            // return false, so only strict descendants count.
            path = GetSymLinkPath(path);

            basePath = GetPath(basePath);

            if (PathHelper.IsSamePath(basePath, path))
                return false;

            return PathHelper.IsContainedOn(path, basePath);
        }

        public static bool IsWindowsVolumeSpecifier(string path)
        {
            // Checks only length and colon, so "C:" is true but "C:\" and "C:dir" are false; the
            // first character is not checked.
            if (path.Length != 2)
                return false;
            if (path[1] != ':')
                return false;
            return true;
        }

        public static string GetAbsolutePath(string path)
        {
            // Relative paths are joined to CurrentDirectory.Get() rather than used as-is, e.g.
            // "src" with current "/w" becomes "/w/src"; GetFullPath then normalizes segments such
            // as "..".
            if (!path.StartsWith("/") && !IsWindowsFullPath(path))
                path = path != "." ?
                    Path.Combine(CurrentDirectory.Get(), path) :
                    CurrentDirectory.Get();

            return Path.GetFullPath(path);
        }

        static bool IsWindowsFullPath(string path)
        {
            // Requires length above 2, so a bare "C:" does not count as a full path.
            return path.Length > 2 && path[1] == ':';
        }

        /// <summary>
        /// Null means no test override is set.
        /// </summary>
        static string mTestHomePath;
    }
}
