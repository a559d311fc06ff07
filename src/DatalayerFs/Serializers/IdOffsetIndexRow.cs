using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// An index entry: an object id and the offset of its row in the data file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct IdOffsetIndexRow
    {
        internal int Id;
        internal long Offset;

        internal const int ROW_LENGTH = 12;

        internal static readonly IdOffsetIndexRow Empty = new IdOffsetIndexRow { Id = -1 };

        internal static bool IsEmpty(ref IdOffsetIndexRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
