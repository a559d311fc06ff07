/*
 * Fixed 8-byte row for one ACL and its creator object, laid out with Pack 1.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One ACL and the object that created it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct AclRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int CreatorId;

        /// <summary>
        /// 8 bytes: two 4-byte ints, Id and CreatorId.
        /// </summary>
        internal const int StructSize = 8;

        /// <summary>
        /// An Id of -1 marks a deleted row; AclReader.IsLive checks for it.
        /// </summary>
        internal static readonly AclRow Empty = new AclRow { Id = -1 };

        internal static bool IsEmpty(ref AclRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
