using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One revision merged through a link realization.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct RevisionMergeRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int LinkRealizationId;
        internal int SourceRevisionId;
        internal int DestinationRevisionId;
        internal byte Type;

        internal const int StructSize = 17;

        internal static readonly RevisionMergeRow Empty = new RevisionMergeRow { Id = -1 };

        internal static bool IsEmpty(ref RevisionMergeRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
