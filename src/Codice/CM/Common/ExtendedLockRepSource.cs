using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A lock request that also tells the workspace GUID and, for each item, the
    /// revisions it was loaded and copied from.
    /// </summary>
    [Serializable]
    public class ExtendedLockRepSource
    {
        public long BranchId = RepObjectInfo.UNASSIGNED_ID;
        public string WorkspaceName;
        public Guid WorkspaceGuid = Guid.Empty;
        public ExtendedLockRepItem[] LockItems;
    }
}
