using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One child of a directory revision in the child items data file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ChildItemRow
    {
        internal int RevisionId;
        internal ChildType ChildType;
        internal uint NameOffset;
        internal ushort FSProtection;

        internal const int StructSize = 11;

        // -1 (no protection) is written as (ushort)-1.
        internal int GetIntFsProtection()
        {
            return FSProtection == ushort.MaxValue ? -1 : FSProtection;
        }
    }
}
