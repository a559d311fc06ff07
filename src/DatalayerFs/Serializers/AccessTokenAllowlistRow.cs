using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// A SEID allowed to use access tokens. A deleted row keeps its place with a SeidId of -1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AccessTokenAllowlistRow
    {
        internal const Int16 VERSION = 1;

        internal int SeidId;

        internal const int StructSize = 4;

        internal static readonly AccessTokenAllowlistRow Empty = new AccessTokenAllowlistRow { SeidId = -1 };

        internal static bool IsEmpty(ref AccessTokenAllowlistRow row)
        {
            return row.SeidId == Empty.SeidId;
        }
    }
}
