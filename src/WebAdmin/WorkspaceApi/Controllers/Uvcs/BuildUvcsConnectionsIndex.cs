/*
 * Indexes connection metadata by connection path using the caller's comparer. Two paths that
 * compare equal under that comparer make ToDictionary throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common.Workspaces;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    public static class BuildUvcsConnectionsIndex
    {
        public static Dictionary<string, UvcsConnectionMetadata> ByPath(
            List<WorkspaceUvcsConnectionMetadata> uvcsConnections,
            StringComparer pathComparer)
        {
            return uvcsConnections.ToDictionary(
                entry => entry.Path,
                entry => entry.Metadata,
                pathComparer);
        }
    }
}
