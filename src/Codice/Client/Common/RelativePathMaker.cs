/*
 * Computes a relative path from one directory to a target path, splitting both on a
 * caller-supplied separator and matching components with the PathHelper comparer. MakeRelative
 * handles the shortcut cases: an empty base, identical paths and UNC-style targets.
 * ConvertToCurrentLocationRelative strips the common leading components, emits one ".." per
 * leftover base component and then appends the rest of the target.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Codice.Client.Common;

namespace Codice.Client.Common
{
    public class RelativePathMaker
    {
        public static string MakeRelative(string fromDir, string targetPath, char dirSep)
        {
            if (string.IsNullOrEmpty(fromDir))
                return targetPath;

            // Identical paths give "." before any splitting is done.
            if (PathHelper.GetPathComparer().Equals(fromDir, targetPath))
                return '.'.ToString();

            // Paths starting with two backslashes are returned unchanged, because no relative form
            // is attempted across a network share.
            if (IsNetworkLocation(targetPath))
                return targetPath;

            string cleanRelativePath =
                ConvertToCurrentLocationRelative(fromDir, targetPath, dirSep);

            // An empty result means the paths differ only by trailing separators, such as "/a/b/"
            // against "/a/b", so it is reported as the current directory.
            if (cleanRelativePath.Equals(string.Empty))
                return '.'.ToString();

            return cleanRelativePath;
        }

        static bool IsNetworkLocation(string wkPath)
        {
            if (wkPath.Length > 2 && wkPath[0] == '\\' && wkPath[1] == '\\')
            {
                return true;
            }

            return false;
        }

        static string ConvertToCurrentLocationRelative(
            string fromDir, string targetPath, char dirSep)
        {
            // Trailing separators are trimmed first, so "/a/b/" and "/a/b" split into the same
            // components.
            string[] fromDirItems = fromDir.TrimEnd(dirSep).Split(dirSep);
            string[] targetPathItems = targetPath.TrimEnd(dirSep).Split(dirSep);

            if (fromDirItems.Length == 0 || targetPathItems.Length == 0)
                return targetPath;

            int idx = 0;
            int numberOfItems = fromDirItems.Length < targetPathItems.Length
                ? fromDirItems.Length : targetPathItems.Length;

            IEqualityComparer<string> pathComparer = PathHelper.GetPathComparer();

            // Counts the leading components both paths share. An empty first component from a
            // leading "/" also counts as shared.
            for (int i = 0; i < numberOfItems; i++)
            {
                if (!pathComparer.Equals(fromDirItems[i], targetPathItems[i]))
                    break;
                idx++;
            }

            // With no shared first component, such as different drive letters, no relative path
            // exists and the target is returned as given.
            if (idx == 0)
                return targetPath;

            StringBuilder relativePath = new StringBuilder();

            // Example with '/': fromDir "/a/b/c" and target "/a/b/d/e" share "", "a" and "b", so
            // idx is 3. That gives one "../", then "d/" and "e/", and trimming leaves "../d/e".
            for (int i = idx; i < fromDirItems.Length; i++)
                relativePath.Append($"..{dirSep}");

            for (int i = idx; i < targetPathItems.Length; i++)
                relativePath.Append($"{targetPathItems[i]}{dirSep}");

            return relativePath.ToString().TrimEnd(dirSep);
        }
    }
}
