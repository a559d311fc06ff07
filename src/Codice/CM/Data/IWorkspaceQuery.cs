/*
 * Reads workspace shares by user, by repository or by a set of repositories. It also reads the
 * Uvcs connections and the Git connection of a repository.
 */
using System;
using System.Collections.Generic;
using Codice.CM.Common;
using Codice.CM.Common.Workspaces;

namespace Codice.CM.Data
{
    public interface IWorkspaceQuery
    {
        List<WorkspaceShareInfo> GetWorkspaceSharesForUser(uint orgId, SEID user);

        WorkspaceShareInfo GetWorkspaceShareForUser(uint orgId, RepId repId, SEID user);

        List<WorkspaceShareInfo> GetWorkspaceSharesForRepIds(uint orgId, HashSet<RepId> repIds);

        List<UvcsConnectionInfo> GetUvcsConnections(uint orgId, RepId repId);

        bool UvcsConnectionExists(uint orgId, RepId repId, Guid id);

        /// <summary>
        /// Follows the Try pattern: it returns false when no metadata id is found, with the value
        /// passed out through metadataId.
        /// </summary>
        bool TryGetUvcsConnectionMetadataId(uint orgId, RepId repId, Guid id, out int metadataId);

        UvcsConnectionMetadata GetUvcsConnectionMetadata(uint orgId, RepId repId, Guid id);

        GitConnectionInfo GetGitConnection(uint orgId, RepId repId);
    }
}
