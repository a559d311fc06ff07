/*
 * Adapts sync branch data to the branch-name resolver view. BranchName reads and writes the
 * inherited Name, and the public Id and ParentBranch fields back the read-only BranchId and
 * ParentBranchId.
 */
namespace Codice.CM.Server
{
    [System.Serializable]
    public class ServerSyncBranchInfo : Codice.CM.Common.Replication.SyncBranchInfo, Codice.CM.Common.IBranchNameResolverData
    {
        public string BranchName { get { return Name; } set { Name = value; } }
        public long ParentBranchId { get { return ParentBranch; } }
        public long BranchId { get { return Id; } }

        public long Id;
        public long ParentBranch;
    }
}
