using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A lock request: the items, the branch they are locked for and the workspace
    /// that asks.
    /// </summary>
    [Serializable]
    public class LockRepSource
    {
        public long BranchId = RepObjectInfo.UNASSIGNED_ID;
        public string WorkspaceName;
        public LockRepItem[] LockItems;
    }
}
