using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A branch in the history of an item.
    /// </summary>
    [Serializable]
    public class HistoryBranch : HistoryBase
    {
        public long ParentBranchId = UNASSIGNED_ID;
    }
}
