/*
 * Strips the connection root prefix from a full workspace path, as a span or a string. A root of
 * "/" strips nothing; otherwise the root's length is cut, so "/src/a.txt" with root "/src" gives
 * "/a.txt". The path must be at least as long as the root, or slicing throws.
 */
using System;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetUvcsPathFromFullPath
    {
        internal static ReadOnlySpan<char> AsSpan(
            string path,
            string uvcsConnectionRootPath)
        {
            if (uvcsConnectionRootPath == "/")
                return path.AsSpan();

            return path.AsSpan(uvcsConnectionRootPath.Length);
        }

        internal static string AsString(
            string path,
            string uvcsConnectionRootPath)
        {
            if (uvcsConnectionRootPath == "/")
                return path;

            return path.Substring(uvcsConnectionRootPath.Length);
        }
    }
}
