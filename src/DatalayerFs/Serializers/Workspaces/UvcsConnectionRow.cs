/*
 * Lays out one workspace connection as 70 packed bytes so it can be read and written in place in a
 * memory-mapped file: 16 id bytes, three 8-byte string offsets, then the target and state fields.
 * The constructor and the accessors reach the fixed Id buffer through pinned pointers, writing
 * with WriteGuid and reading with ReadGuid. IsEmpty treats a row as deleted when its id reads back
 * as Guid.Empty.
 */
using System;
using System.Runtime.InteropServices;

using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Workspaces
{
    /// <summary>
    /// A connection of a workspace to a version control repository: its name, path and target
    /// server (offsets in their string files), the target repository, branch or changeset, and the
    /// metadata id (-1: no metadata). A deleted row keeps its place with an empty id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct UvcsConnectionRow
    {
        internal const Int16 VERSION = 1;

        /// <summary>
        /// With sequential layout and Pack = 1 there is no padding between fields, so the field
        /// sizes add up to StructSize: 16 + 3*8 + 3*4 + 1 + 4 + 1 + 4 + 8 = 70.
        /// </summary>
        internal fixed byte Id[16];
        internal long NameOffset;
        internal long PathOffset;
        internal long TargetServerOffset;
        internal uint TargetRepId;
        internal uint TargetRepModuleId;
        internal int TargetId;
        internal byte TargetType;
        internal int LoadedChangesetId;
        internal byte WorkspaceType;
        internal int MetadataId;
        internal long LastWriteUtcTimeStamp;

        internal const int StructSize = 70;
        internal const int GUID_LENGTH = 16;

        internal UvcsConnectionRow(
            Guid id,
            long nameOffset,
            long pathOffset,
            long targetServerOffset,
            uint targetRepId,
            uint targetRepModuleId,
            int targetId,
            byte targetType,
            int loadedChangesetId,
            byte workspaceType,
            int metadataId,
            long lastWriteUtcTimeStamp)
        {
            // Assigning default first makes every field, the Id buffer included, definitely
            // assigned, which the fixed statement needs before it can take that buffer's address;
            // it also zeroes every byte not set below.
            this = default(UvcsConnectionRow);
            fixed (byte* guidPointer = Id)
                WriteGuid.ToRowField(id, guidPointer);
            NameOffset = nameOffset;
            PathOffset = pathOffset;
            TargetServerOffset = targetServerOffset;
            TargetRepId = targetRepId;
            TargetRepModuleId = targetRepModuleId;
            TargetId = targetId;
            TargetType = targetType;
            LoadedChangesetId = loadedChangesetId;
            WorkspaceType = workspaceType;
            MetadataId = metadataId;
            LastWriteUtcTimeStamp = lastWriteUtcTimeStamp;
        }

        /// <summary>
        /// Its id is Guid.Empty, so IsEmpty holds for this row.
        /// </summary>
        internal static readonly UvcsConnectionRow Empty = new UvcsConnectionRow { MetadataId = -1 };

        internal static bool IsEmpty(ref UvcsConnectionRow row)
        {
            return GetId(ref row) == System.Guid.Empty;
        }

        internal static Guid GetId(ref UvcsConnectionRow row)
        {
            fixed (byte* guidPointer = row.Id)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetIdArray(ref UvcsConnectionRow row)
        {
            // Copies the 16 stored bytes exactly as they lie, in the order WriteGuid wrote them,
            // without going through a Guid.
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Id)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
