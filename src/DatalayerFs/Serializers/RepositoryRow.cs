/*
 * Defines the fixed-size row that each repository occupies in the repositories file. Fields are
 * laid out in declaration order with no padding, so the struct can be mapped directly onto file
 * bytes. The static helpers take the row by reference to test for the empty marker, to test for a
 * parent link, or to extract the Guid.
 */
using System;

using Codice.CM.Common;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One repository of an organization's repositories file: the row layout of version 3 files
    /// (RepositoryRow_Version3). A module has a parent repository; a top repository has
    /// RepId.Invalid as parent. The name is in the repository names file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct RepositoryRow
    {
        internal uint Id;
        internal uint DeprecatedModuleId;
        internal fixed byte Guid[16];
        internal long TimeStamp;
        internal uint ParentId;
        internal uint ParentDeprecatedModuleId;
        internal int OwnerId;
        internal uint NameOffset;
        internal byte Type;
        internal byte State;

        internal RepositoryRow(
            uint id,
            uint deprecatedModuleId,
            System.Guid guid,
            long timeStamp,
            uint parentId,
            uint parentDeprecatedModuleId,
            int ownerId,
            uint nameOffset,
            byte type,
            RepositoryState state)
        {
            // Zeroes every field first, because a struct constructor must assign the whole value
            // before the fixed buffer can be pinned; this also clears the Guid bytes.
            this = default(RepositoryRow);
            Id = id;
            DeprecatedModuleId = deprecatedModuleId;
            TimeStamp = timeStamp;
            ParentId = parentId;
            ParentDeprecatedModuleId = parentDeprecatedModuleId;
            OwnerId = ownerId;
            NameOffset = nameOffset;
            Type = type;
            State = (byte)state;

            fixed (byte* guidPointer = Guid)
                WriteGuid.ToRowField(guid, guidPointer);
        }

        internal static readonly RepositoryRow Empty = new RepositoryRow(
            RepId.Invalid.Id, RepId.Invalid.DeprecatedModuleId, System.Guid.Empty, 0,
            RepId.Invalid.Id, RepId.Invalid.DeprecatedModuleId, -1, 0, 0, RepositoryState.Available);

        internal static bool IsEmpty(ref RepositoryRow candidate)
        {
            // Only the two id parts are compared, so the other fields of a row do not affect
            // whether it counts as empty.
            return candidate.Id == Empty.Id && candidate.DeprecatedModuleId == Empty.DeprecatedModuleId;
        }

        internal static bool HasParent(ref RepositoryRow row)
        {
            // A row counts as having a parent if either part of its parent id differs from
            // RepId.Invalid.
            return row.ParentId != RepId.Invalid.Id || row.ParentDeprecatedModuleId != RepId.Invalid.DeprecatedModuleId;
        }

        internal static System.Guid GetGuid(ref RepositoryRow row)
        {
            fixed (byte* guidPointer = row.Guid)
                return ReadGuid.FromRowField(guidPointer);
        }

        /// <summary>
        /// Matches the packed field sizes: 4+4+16+8+4+4+4+4+1+1 = 50.
        /// </summary>
        internal const int StructSize = 50;
    }
}
