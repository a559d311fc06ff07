using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One entry of the blob index file: where the data of a segment of an object (of one data
    /// type) starts in the blob data files. A deleted entry has an ObjectId of -1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct BlobIndex
    {
        internal int ObjectId;
        internal long Segment;
        internal byte Type;
        internal long Offset;

        internal const int StructSize = 21;
    }
}
