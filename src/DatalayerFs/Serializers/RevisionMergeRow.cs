using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One revision merged into another through a link realization; Type is the kind of merge change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct RevisionMergeRow
    {
        internal const Int16 VERSION = 1;

        internal int LinkRealizationId;
        internal int SourceRevisionId;
        internal int DestinationRevisionId;
        internal short Type;
        internal int DestinationChangesetId;

        internal const int StructSize = 18;

        internal static readonly RevisionMergeRow Empty = new RevisionMergeRow { LinkRealizationId = -1 };

        internal static bool IsEmpty(ref RevisionMergeRow row)
        {
            return row.LinkRealizationId == Empty.LinkRealizationId;
        }
    }
}
