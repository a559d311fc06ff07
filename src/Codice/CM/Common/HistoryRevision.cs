using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A revision in the history of an item, and whether its data can still be read.
    /// </summary>
    [Serializable]
    public class HistoryRevision : HistoryBase
    {
        public enum DataAvailability : byte
        {
            Available = 0,
            Archived = 1,
            Purged = 2
        }

        public long ParentRevisionId = UNASSIGNED_ID;
        public HashInfo Hash;
        public long Size;
        public long BranchId = UNASSIGNED_ID;
        public long ChangeSet = UNASSIGNED_ID;
        public int IType;
        public DataAvailability DataStatus;
    }
}
