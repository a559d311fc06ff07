/*
 * Pairs a UVCS connection's id and its root path in the workspace with its stored metadata.
 */
using System;

using Codice.CM.Common.Workspaces;

namespace WebAdmin.WorkspaceApi.Controllers.Uvcs
{
    public record WorkspaceUvcsConnectionMetadata(
        Guid Id,
        string Path,
        UvcsConnectionMetadata Metadata);
}
