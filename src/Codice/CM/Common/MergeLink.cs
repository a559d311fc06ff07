using System;

namespace Codice.CM.Common
{
    /// <summary>
    /// A merge link between two changesets of a repository: the source merged into
    /// the destination.
    /// </summary>
    [Serializable]
    public class MergeLink
    {
        public long SrcCsetId = RepObjectInfo.UNASSIGNED_ID;
        public long DstCsetId = RepObjectInfo.UNASSIGNED_ID;
    }
}
