using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A revision whose data is the data of another one (ReferencedId). A deleted row keeps its
    /// place with an ObjectId of -1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct BlobReferenceRow
    {
        internal const Int16 VERSION = 1;

        internal int ObjectId;
        internal int ReferencedId;

        internal const int StructSize = 8;

        internal static readonly BlobReferenceRow Empty = new BlobReferenceRow { ObjectId = -1 };

        internal static bool IsEmpty(ref BlobReferenceRow row)
        {
            return row.ObjectId == Empty.ObjectId;
        }
    }
}
