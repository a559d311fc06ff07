/*
 * Converts and splits paths between local workspace form, which uses backslash or slash, and
 * repository form, which is rooted at '/' and uses slash. The separator of a local path is
 * inferred from its content: any slash means '/', otherwise '\\'. Containment and name logic are
 * delegated to PathHelper and WorkspaceRevisionPath.
 */
using System;
using System.IO;

using Codice.CM.Common;

namespace Codice.Client.Common
{
    public static class WorkspacePath
    {
        /// <summary>
        /// Example: 'src\\a.cs' becomes '/src/a.cs', and an empty string becomes '/'.
        /// </summary>
        public static string ToCMFormat(string path)
        {
            string cmPath = path.Replace('\\', '/');

            if (cmPath.Length > 0)
            {
                // The path was not empty.
                if (cmPath[0] != '/')
                    cmPath = '/' + cmPath;
            }
            else
            {
                // An empty path will be considered rooted.
                cmPath = "/";
            }

            return cmPath;
        }

        /// <summary>
        /// Strips the workspace root and rewrites the rest with slashes, adding a leading slash
        /// when the remainder does not start with a separator. Example: 'C:\\wk\\src\\a.cs' under
        /// 'C:\\wk' gives '/src/a.cs'; under 'C:\\wk\\' the remainder 'src\\a.cs' gets the added
        /// slash, with the same result.
        /// </summary>
        public static string ClientToCM(string path, string wksPath)
        {
            if (!PathHelper.IsContainedOn(path, wksPath))
                throw new CmException("ITEMPATH_NOT_IN_WK", new object[] { path });

            int startIndex = wksPath.Length;

            // A path as long as the workspace root is the root itself.
            if (startIndex == path.Length)
                return "/";

            bool addedCharOnStart = path[startIndex] != '\\' && path[startIndex] != '/';

            int lengthModifier = (addedCharOnStart ? 1 : 0);
            // Length of the remainder, plus one for the added leading slash.
            int targetLength = path.Length - startIndex + lengthModifier;

            // string.Create writes straight into the new string's buffer, so no intermediate
            // strings from Substring or Replace are built.
            return string.Create(targetLength, (path, startIndex), (chars, state) =>
            {
                // We are reading from state data, and writing to an empty string that will be
                // our output data
                int writeIndex = 0;
                if (state.path[state.startIndex] != '\\' && state.path[state.startIndex] != '/')
                {
                    chars[writeIndex++] = '/';
                }

                for (int i = state.startIndex; i < state.path.Length; i++)
                {
                    chars[writeIndex++] = state.path[i] != '\\' ? state.path[i] : '/';
                }
            });
        }

        /// <summary>
        /// Makes a repository path relative to a mount point. Example: with mount '/sub', '/sub/x'
        /// becomes '/x' and '/sub' becomes '/'. A null, empty or root mount, or a path outside the
        /// mount, returns cmPath unchanged.
        /// </summary>
        public static string ExtractRepositoryMountPath(string cmMountPath, string cmPath)
        {
            if (cmMountPath == null || cmMountPath == string.Empty || cmMountPath == "/")
                return cmPath;

            if (!InCmPath(cmPath, cmMountPath))
                return cmPath;

            return ToCMFormat(cmPath.Substring(cmMountPath.Length));
        }

        /// <summary>
        /// Example: mount '/sub' with '/x' gives '/sub/x', and with '/' gives '/sub'. A doubled
        /// slash produced by joining collapses to one.
        /// </summary>
        public static string ComposeMountPath(string cmMountPath, string cmSubPath)
        {
            if (cmMountPath == null || cmMountPath == string.Empty || cmMountPath == "/")
                return cmSubPath;

            if (cmSubPath == "/")
                return cmMountPath;

            return (cmMountPath + cmSubPath).Replace("//", "/");
        }

        public static bool InCmPath(string cmpath, string cmbasePath)
        {
            if (cmbasePath == "/")
                return true;

            return PathHelper.IsContainedOn(cmpath, cmbasePath);
        }

        /// <summary>
        /// Returns the last segment: '/a/b/' and '/a/b' both give 'b'. Empty and '/' come back as
        /// they are, and a path with no slash is returned whole.
        /// </summary>
        public static string GetDirectoryName(string cmPath)
        {
            if (cmPath == string.Empty)
                return cmPath;

            if (cmPath == "/")
                return cmPath;

            string aux = cmPath;
            char last = cmPath[cmPath.Length - 1];

            if (last == '/')
                aux = cmPath.Substring(0, cmPath.Length - 1);

            int lastSeparatorIndex = aux.LastIndexOf('/');

            return aux.Substring(
                lastSeparatorIndex + 1,
                aux.Length - lastSeparatorIndex - 1);
        }

        public static string GetParentDirectory(string cmPath)
        {
            return GetParentDirectory(cmPath, '/');
        }

        public static string GetParentDirectory(
            string path,
            char directorySeparator)
        {
            return WorkspaceRevisionPath.GetParentDirectory(path, directorySeparator);
        }

        public static string GetName(string cmBasePath, string cmPath)
        {
            return GetName(cmBasePath, cmPath, '/');
        }

        /// <summary>
        /// Returns empty when there is no slash or the path ends with one. Example: 'a/b.txt' gives
        /// 'b.txt'.
        /// </summary>
        public static string GetItemName(string cmPath)
        {
            int index = cmPath.LastIndexOf('/');
            if (index == -1 || index + 1 == cmPath.Length)
                return string.Empty;

            return cmPath.Substring(index + 1);
        }

        public static string GetName(
            string parentPath,
            string fullPath,
            char directorySeparator)
        {
            return WorkspaceRevisionPath.GetName(parentPath, fullPath, directorySeparator);
        }

        public static string GetCleanWorkspacePath(string path)
        {
            string separator = GetDirectorySeparator(path).ToString();

            return GetCleanWorkspacePath(path, separator);
        }

        /// <summary>
        /// With '\\', a trailing separator is removed only from paths longer than three characters,
        /// so 'C:\\' keeps it. With any other separator, only a path equal to the separator keeps
        /// it: '/home/u/' becomes '/home/u', while '/' stays.
        /// </summary>
        public static string GetCleanWorkspacePath(string path, string separator)
        {
            bool isWin = separator == "\\";

            bool isWinDriveRoot = isWin && path.Length > 3;
            bool isUnixRoot = !isWin && path != separator;

            if ((isUnixRoot || isWinDriveRoot) &&
                PathHelper.EndsWithSeparator(path, separator[0]))
            {
                return path.Substring(0, path.Length - 1);
            }

            return path;
        }

        public static string GetWorkspaceItemDirectory(
            string itemPath, string workspaceClientPath)
        {
            string name;

            return GetWorkspaceItemDirectory(itemPath, workspaceClientPath, out name);
        }

        /// <summary>
        /// Splits a workspace path into its directory and item name. The workspace root returns
        /// itself with an empty name. An empty path or one without a separator gives null for both.
        /// Root directories keep their separator: 'C:\\a' gives 'C:\\' and 'a', '/a' gives '/' and
        /// 'a', and '/x/a' gives '/x' and 'a'.
        /// </summary>
        public static string GetWorkspaceItemDirectory(
            string itemPath,
            string workspaceClientPath,
            out string itemName)
        {
            itemPath = GetCleanWorkspacePath(itemPath);

            if (PathHelper.IsSamePath(itemPath, workspaceClientPath))
            {
                itemName = string.Empty;
                return itemPath;
            }

            if (itemPath.Length == 0)
            {
                itemName = null;
                return null;
            }

            char dirSep = GetDirectorySeparator(itemPath);
            int iSepIdx = itemPath.LastIndexOf(dirSep);

            if (iSepIdx < 0)
            {
                itemName = null;
                return null;
            }

            bool isWin = dirSep == '\\';
            bool isWinRoot = isWin && iSepIdx > 2;
            bool isUnixRoot = !isWin && iSepIdx != 0;

            int dirLen = ((isUnixRoot || isWinRoot) ? iSepIdx : iSepIdx + 1);

            string dirName = itemPath.Substring(0, dirLen);
            itemName = itemPath.Substring(iSepIdx + 1);

            return dirName;
        }

        public static string CmPathFromWorkspacePath(
            string localWkPath, string workspacePath)
        {
            return ClientToCM(localWkPath, workspacePath);
        }

        /// <summary>
        /// Avoids a doubled slash when path1 is the root: '/' with 'a' gives '/a', and '/x' with
        /// 'a' gives '/x/a'.
        /// </summary>
        public static string CombineCmPath(string path1, string path2)
        {
            if (path1 != "/")
                return path1 + "/" + path2;

            return path1 + path2;
        }

        /// <summary>
        /// A forward slash anywhere decides the result. A path without one, including a bare name,
        /// counts as backslash-separated.
        /// </summary>
        public static char GetDirectorySeparator(string path)
        {
            if (path.IndexOf('/') > -1)
                return '/';

            return '\\';
        }

        public static bool IsServerPath(string path)
        {
            // A path counts as a server path purely because it contains a slash.
            return GetDirectorySeparator(path) == '/';
        }

        public static string ConcatWorkspacePath(string dir, string name)
        {
            char sep = GetDirectorySeparator(dir);
            return ConcatWorkspacePath(dir, name, sep);
        }

        public static string ConcatWorkspacePath(string dir, string name, char dirSep)
        {
            // dir must be non-empty, or indexing its last character throws.
            if (dir[dir.Length - 1] == dirSep)
                return dir + name;

            return dir + dirSep + name;
        }

        /// <summary>
        /// Example with '\\': '/src/a' becomes 'src\\a'. The root maps to '.', and null or empty
        /// input maps to null.
        /// </summary>
        public static string GetWorkspaceRelativePathFromCmPath(
            string cmpath, char dirSep)
        {
            if (cmpath == null || cmpath == string.Empty)
                return null;

            if (cmpath == "/")
                return ".";

            string wkrpath;

            if (dirSep == '/')
                wkrpath = cmpath;
            else
                wkrpath = cmpath.Replace('/', dirSep);

            if (wkrpath[0] == dirSep)
                wkrpath = wkrpath.Substring(1);

            return wkrpath;
        }

        /// <summary>
        /// Calculates a workspace path for a given cmpath.
        /// </summary>
        /// <param name="wkpath">Workspace path we wanna make it relative to.</param>
        /// <param name="cmpath">Repository path to make it relative to the workspace.</param>
        /// <param name="dirSep">Directory separator for the output that we want.</param>
        public static string GetWorkspacePathFromCmPath(
            string wkpath, string cmpath, char dirSep)
        {
            if (string.IsNullOrEmpty(wkpath))
                return null;

            // make workspace path relative
            string wkrpath = GetWorkspaceRelativePathFromCmPath(cmpath, dirSep);

            if (wkrpath == null)
                return null;

            // '.' marks the repository root, which maps to the workspace path itself.
            if (wkrpath == ".")
                return wkpath;

            // Compute the path.
            return ConcatWorkspacePath(wkpath, wkrpath, dirSep);
        }

        public static string GetWorkspaceRelativePathFromCurrentLocation(string path)
        {
            // The result is relative to the process's current directory and uses the running
            // platform's separator.
            string cwdPath = CurrentDirectory.Get();
            return RelativePathMaker.MakeRelative(
                cwdPath, path, Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Re-roots wkRevPath from srcWkPath to dstWkPath, converting separators when they differ.
        /// The directory part loses its srcWkPath prefix and any leading separator, is joined to
        /// dstWkPath, and the file name is appended last. A null or empty destination returns
        /// wkRevPath unchanged.
        /// </summary>
        public static string MoveWorkspacePath(string srcWkPath, string dstWkPath, string wkRevPath)
        {
            if (dstWkPath == null || dstWkPath == string.Empty)
                return wkRevPath;

            char srcSep = GetDirectorySeparator(srcWkPath);
            char dstSep = GetDirectorySeparator(dstWkPath);

            // Path.GetDirectoryName and Path.GetFileName split according to the running platform's
            // separator rules.
            string dirName = Path.GetDirectoryName(wkRevPath);
            string srcName = Path.GetFileName(wkRevPath);

            if (srcSep != dstSep)
                dirName = dirName.Replace(srcSep, dstSep);

            // Only the length of srcWkPath is used here, so dirName must begin with it.
            dirName = dirName.Substring(srcWkPath.Length);

            if (dirName.Length > 0 && dirName[0] == dstSep)
                dirName = dirName.Substring(1);

            dirName = ConcatWorkspacePath(dstWkPath, dirName, dstSep);

            return ConcatWorkspacePath(dirName, srcName);
        }

        /// <summary>
        /// Appends a separator to wkPath before the containment test and the cut, so the result has
        /// no leading separator. Example: '/wk' and '/wk/a/b' give 'a/b', and equal paths give '.'.
        /// </summary>
        public static string GetWorkspaceRelativePath(string wkPath, string path)
        {
            if (PathHelper.IsSamePath(wkPath, path))
                return ".";

            char separator = GetDirectorySeparator(path);

            if (wkPath[wkPath.Length - 1] != separator)
                wkPath = wkPath + separator;

            if (!PathHelper.IsContainedOn(path, wkPath))
                throw new CmException("ITEMPATH_NOT_IN_WK", new object[] { path });

            return path.Substring(wkPath.Length);
        }

        internal const string PATH_SEPARATOR = "/";
    }
}
