using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// An attribute value set on an object in the history of an item.
    /// </summary>
    [Serializable]
    public class HistoryAttribute : HistoryBase
    {
        public long SrcObjectId = UNASSIGNED_ID;
        public string Value;
    }
}
