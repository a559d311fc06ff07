using System;

using Codice.CM.Common.Serialization;

namespace Codice.CM.Common
{
    /// <summary>
    /// Representation of a segment of a revision that is 
    /// subject to archiving.
    /// </summary>
    [Serializable]
    public struct ArchiveSegment
    {
        /// <summary>
        /// Identifies one segment of a revision's data; bLast marks the final segment of that
        /// revision.
        /// </summary>
        public long RevId;
        public ulong Segment;
        public bool bLast;
    }
}
