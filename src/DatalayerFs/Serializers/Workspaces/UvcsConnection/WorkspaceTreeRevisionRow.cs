using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers.Workspaces.UvcsConnection
{
    /// <summary>
    /// One revision of the workspace tree revisions file (96 bytes), the same layout as
    /// WorkspaceTreeRevisionRow_Version4. Ids are truncated to int, Timestamp holds UTC ticks and
    /// OwnerIndex is the owner's position in the seids file (-1: none).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct WorkspaceTreeRevisionRow
    {
        internal const short VERSION = 4;

        internal int Id;
        internal GuidField Guid;
        internal int ItemId;
        internal int ParentId;
        internal int ChangesetId;
        internal int BranchId;
        internal long Size;
        internal long Timestamp;
        internal uint RepId;
        internal uint RepModuleId;
        internal short OwnerIndex;
        internal byte Type;
        internal byte HashAlgorithm;
        internal HashField Hash;

        internal const int StructSize = 96;
        internal const int GUID_LENGTH = 16;
        internal const int HASH_LENGTH = 32;

        /// <summary>
        /// The 16 bytes of the Guid field; FixedElementField is the first of them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = GUID_LENGTH)]
        internal struct GuidField
        {
            internal byte FixedElementField;
        }

        /// <summary>
        /// The 32 bytes of the Hash field; FixedElementField is the first of them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = HASH_LENGTH)]
        internal struct HashField
        {
            internal byte FixedElementField;
        }

        /// <summary>
        /// Zero-fills the field, then copies at most HASH_LENGTH bytes of hash.
        /// </summary>
        internal static void SetHash(ReadOnlySpan<byte> hash, byte* field)
        {
            Span<byte> target = new Span<byte>(field, HASH_LENGTH);
            target.Clear();

            hash.Slice(0, Math.Min(hash.Length, HASH_LENGTH)).CopyTo(target);
        }

        internal static byte[] GetHash(byte* field, int length)
        {
            return new ReadOnlySpan<byte>(field, Math.Min(length, HASH_LENGTH)).ToArray();
        }
    }
}
