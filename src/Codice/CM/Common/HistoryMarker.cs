using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A label in the history of an item, with the revision it was applied to.
    /// </summary>
    [Serializable]
    public class HistoryMarker : HistoryBase
    {
        public long RevisionId = UNASSIGNED_ID;
    }
}
