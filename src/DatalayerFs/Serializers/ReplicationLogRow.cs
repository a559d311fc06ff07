/*
 * A fixed 21-byte replication log record read and written through RowFile; a row whose Id is -1
 * counts as empty, and readers skip it.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Records that object Id was replicated from a replication source.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ReplicationLogRow
    {
        internal const Int16 VERSION = 1;

        internal int Id;
        internal int OwnerId;
        internal int ReplicationSourceId;
        internal long Timestamp;
        internal bool IsPackageReplication;

        /// <summary>
        /// 4 + 4 + 4 + 8 + 1 bytes under Pack = 1.
        /// </summary>
        internal const int StructSize = 21;

        internal static readonly ReplicationLogRow Empty = new ReplicationLogRow { Id = -1 };

        internal static bool IsEmpty(ref ReplicationLogRow row)
        {
            return row.Id == Empty.Id;
        }
    }
}
