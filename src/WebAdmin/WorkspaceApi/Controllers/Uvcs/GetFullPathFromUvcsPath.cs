/*
 * Joins a connection root path and a path inside the connection into a full workspace path, in
 * string and span forms. For example, root "/src" with "/a.txt" gives "/src/a.txt", while a root
 * of "/" returns "/a.txt" unchanged.
 */
using System;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    internal static class GetFullPathFromUvcsPath
    {
        internal static string For(
            string uvcsRootPath,
            string uvcsPath)
        {
            if (uvcsRootPath != "/")
                return uvcsRootPath + uvcsPath;

            return uvcsPath;
        }

        internal static ReadOnlySpan<char> For(
            ReadOnlySpan<char> uvcsRootPath,
            ReadOnlySpan<char> uvcsPath)
        {
            if (uvcsRootPath.Length == 1 &&
                uvcsRootPath[0] == '/')
                return uvcsPath;

            return string.Concat(uvcsRootPath, uvcsPath).AsSpan();
        }
    }
}
