/*
 * Pairs a WorkspaceRevId with a VcsRevId, both ints, set together by the constructor.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public struct WorkspaceUvcsBlobMapping
    {
        public int WorkspaceRevId;
        public int VcsRevId;

        public WorkspaceUvcsBlobMapping(int workspaceRevId, int vcsRevId)
        {
            this.VcsRevId = vcsRevId;
            this.WorkspaceRevId = workspaceRevId;
        }
    }
}
