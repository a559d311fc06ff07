/*
 * Filters a list of full paths in place, keeping only those whose path relative to the connection
 * root resolves to a node in the given workspace tree; the comparison is ordinal, ignoring case
 * when asked.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Tree;

using Codice.Utils;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs.Tree
{
    static class CleanNoControlledPaths
    {
        internal static void Clean(
            string uvcsConnectionPath,
            TreeNode uvcsWkTree,
            List<string> paths,
            bool bIgnoreCase)
        {
            StringComparison stringComparison =
                bIgnoreCase ? StringComparison.OrdinalIgnoreCase :
                    StringComparison.Ordinal;

            // Walks backwards so RemoveAt(i) does not shift the entries still to be visited.
            for (int i = paths.Count - 1; i >= 0; i--)
            {
                string path = paths[i];

                ReadOnlySpan<char> uvcsPath = GetUvcsPathFromFullPath.AsSpan(path, uvcsConnectionPath);

                if (FindNode.FindNodeForPath(uvcsPath, uvcsWkTree, stringComparison) != null)
                    continue;

                paths.RemoveAt(i);
            }
        }
    }
}
