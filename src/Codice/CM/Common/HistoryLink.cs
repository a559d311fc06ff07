using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A link between two objects in the history of an item.
    /// </summary>
    [Serializable]
    public class HistoryLink : HistoryBase
    {
        public long SrcObjectId = UNASSIGNED_ID;
        public long DstObjectId = UNASSIGNED_ID;
    }
}
