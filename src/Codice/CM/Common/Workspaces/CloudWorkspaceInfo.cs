/*
 * Holds data for one cloud workspace: its repository, its connections, its shares, and whether the
 * user may administer those shares.
 */
using System.Collections.Generic;

namespace Codice.CM.Common.Workspaces
{
    public class CloudWorkspaceInfo
    {
        public RepositoryInfo WorkspaceRepository;

        public List<UvcsConnectionInfo> UvcsConnections;

        public List<WorkspaceShareInfo> Shares;
        public bool IsUserAllowedToAdminShares;
    }
}
