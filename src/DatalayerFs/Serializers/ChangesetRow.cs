/*
 * Defines the packed 53-byte changeset record that ChangesetReader overlays on mapped file memory,
 * together with its field offsets, state values and the Empty sentinel.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Pack = 1 places the fields back to back: Id at 0, Guid at 4, OwnerId at 20,
    /// NotUseRemovedFieldAclId at 24, TimeStamp at 28, ChangesetId at 36, BranchId at 40, RootRevId
    /// at 44, ParentId at 48 and State at 52, for 53 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ChangesetRow
    {
        internal const Int16 VERSION = 1;

        internal Int32 Id;
        internal unsafe fixed byte Guid[16];
        internal Int32 OwnerId;
        /// <summary>
        /// Keeps its 4 bytes so TimeStamp and the later fields stay at the offsets listed below;
        /// the constructor always stores 0 here.
        /// </summary>
        internal Int32 NotUseRemovedFieldAclId;
        internal Int64 TimeStamp;
        internal Int32 ChangesetId;
        internal Int32 BranchId;
        internal Int32 RootRevId;
        internal Int32 ParentId;
        /// <summary>
        /// Holds a ChangesetState value as one byte.
        /// </summary>
        internal byte State;

        internal enum ChangesetState : byte
        {
            Incomplete = 0,
            Complete = 1,
            SoftDeleted = 2
        }

        internal ChangesetRow(
            Int32 id,
            Int32 changesetId,
            Int32 branchId,
            Int32 rootRevId,
            Int32 parentId,
            byte state,
            Int64 timeStamp,
            Int32 ownerId,
            System.Guid guid
        )
        {
            Id = id;
            ChangesetId = changesetId;
            BranchId = branchId;
            RootRevId = rootRevId;
            ParentId = parentId;
            State = state;
            TimeStamp = timeStamp;
            OwnerId = ownerId;
            NotUseRemovedFieldAclId = 0;

            unsafe
            {
                fixed (Byte* guidPointer = Guid)
                {
                    WriteGuid.ToRowField(guid, guidPointer);
                }
            }
        }

        /// <summary>
        /// Sentinel with Id -1 and Guid.Empty that readers return when nothing qualifies; IsEmpty
        /// checks only its Id.
        /// </summary>
        static readonly internal ChangesetRow Empty =
            new ChangesetRow(-1, -1, -1, -1, -1, (byte)ChangesetState.Incomplete, 0, -1, System.Guid.Empty);

        internal static bool IsEmpty(ref ChangesetRow changeset)
        {
            return changeset.Id == Empty.Id;
        }

        internal static unsafe System.Guid GetGuid(ref ChangesetRow changeset)
        {
            fixed (Byte* guidPointer = changeset.Guid)
            {
                return ReadGuid.FromRowField(guidPointer);
            }
        }

        /// <summary>
        /// Readers step by StructSize, so it must equal the packed size, or every row after the
        /// first is read out of alignment.
        /// </summary>
        internal const Int32 StructSize = 53;
        internal const Int32 GuidOffset = 4;
        internal const Int32 TimestampOffset = 28;
        internal const Int32 ChangesetIdOffset = 36;
        internal const Int32 BranchIdOffset = 40;
        internal const Int32 RootRevIdOffset = 44;
        internal const Int32 ParentIdOffset = 48;
        internal const Int32 StateOffset = 52;
    }
}
