/*
 * Reads branch rows from a memory-mapped file of 52-byte BranchRow records that begin after the
 * first 10 bytes. Each scan takes the read pointer and walks rows at 10, 62, 114 and so on up to
 * the file length. It skips rows with a negative Id and releases the pointer in a finally block,
 * even when a condition throws. Read collects all matches, ReadFirst returns the first match or
 * BranchRow.Empty, and FindBranchOffset returns the first match's byte offset or -1.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    public static class BranchReader
    {
        /// <summary>
        /// A null condition makes Read return every row that passes the Id checks.
        /// </summary>
        public static List<BranchRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static unsafe List<BranchRow> Read(
            IFindCondition<BranchRow> condition,
            IMemoryMappedStorageFile file)
        {
            List<BranchRow> result = new List<BranchRow>();
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                for (long i = 10; i < length; i += BranchRow.StructSize)
                {
                    // Dereferencing copies the row out of mapped memory, so the returned values do
                    // not change if the file is edited later.
                    BranchRow branch = *(BranchRow*)(startPointer + i);

                    if (branch.Id < 0)
                        continue;

                    // A branch that is its own parent is logged with its byte offset and left out
                    // of the result.
                    if (branch.Id == branch.ParentId)
                    {
                        mLog.ErrorFormat("Corrupted branch at offset {0}.", i);
                        continue;
                    }

                    if (condition != null && !condition.Matches(ref branch))
                        continue;

                    result.Add(branch);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// Stops at the first row that passes. Callers detect no match with BranchRow.IsEmpty,
        /// since Empty has Id -1.
        /// </summary>
        public static unsafe BranchRow ReadFirst(
            IFindCondition<BranchRow> condition,
            IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                for (long i = 10; i < length; i += BranchRow.StructSize)
                {
                    BranchRow branch = *(BranchRow*)(startPointer + i);

                    if (branch.Id < 0)
                        continue;

                    if (condition != null && !condition.Matches(ref branch))
                        continue;

                    return branch;
                }

                return BranchRow.Empty;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        /// <summary>
        /// The returned offset counts from the start of the file: 10 for the first row and 114 for
        /// the third.
        /// </summary>
        internal static unsafe long FindBranchOffset(
            IFindCondition<BranchRow> condition,
            IMemoryMappedStorageFile file)
        {
            long length;

            byte* startPointer = file.AcquireReadPointer(out length);
            try
            {
                for (long i = 10; i < length; i += BranchRow.StructSize)
                {
                    BranchRow branch = *(BranchRow*)(startPointer + i);

                    if (branch.Id < 0)
                        continue;

                    if (condition != null && !condition.Matches(ref branch))
                        continue;

                    return i;
                }

                return -1;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }

    /// <summary>
    /// Pack = 1 removes padding, so the fields sit back to back in 52 bytes: Id at 0, Guid at 4,
    /// OwnerId at 20, AclId at 24, Timestamp at 28, NameOffset at 36, ParentId at 44, ChangesetId
    /// at 48.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct BranchRow
    {
        internal const Int16 VERSION = 1;

        public Int32 Id;
        public unsafe fixed byte Guid[16];
        public Int32 OwnerId;
        public Int32 AclId;
        /// <summary>
        /// Holds ticks of the UTC timestamp, as written by BranchWriter.
        /// </summary>
        public Int64 Timestamp;
        /// <summary>
        /// Holds the offset that NameWriter returned for the branch name.
        /// </summary>
        public Int64 NameOffset;
        public Int32 ParentId;
        public Int32 ChangesetId;

        public static bool IsEmpty(ref BranchRow branch)
        {
            return branch.Id == Empty.Id;
        }

        public static unsafe System.Guid GetGuid(ref BranchRow branch)
        {
            fixed (byte* guidPointer = branch.Guid)
            {
                return ReadGuid.FromRowField(guidPointer);
            }
        }

        /// <summary>
        /// These constants must match the field layout above, because BranchWriter writes through
        /// them directly into mapped rows.
        /// </summary>
        public const Int32 StructSize = 52;
        internal const Int32 TimestampOffset = 28;
        internal const Int32 NameFieldOffset = 36;
        internal const Int32 ChangesetFieldOffset = 48;

        /// <summary>
        /// Sentinel returned when nothing matches; IsEmpty compares only its Id of -1.
        /// </summary>
        static readonly internal BranchRow Empty = new BranchRow(-1);

        private BranchRow(Int32 id)
        {
            Id = id;
            NameOffset = -1;
            ParentId = -1;
            ChangesetId = -1;
            AclId = -1;
            OwnerId = -1;
            Timestamp = 0;
        }
    }
}
