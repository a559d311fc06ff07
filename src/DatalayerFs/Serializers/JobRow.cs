/*
 * Packed layout of a job row: 16 + 1 + 2 + 4 + five 8-byte longs + 2 = 65 bytes. The constructor
 * builds a job that has not started, and the writer later fills in the start, finish and result
 * fields in place. A row is deleted by setting OwnerId to -1, so a live job must never have that
 * owner id.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One job of an organization: its status, its times (ticks, 0: not yet) and the offsets of its
    /// parameters and its result or error in the job strings file (-1: none).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct JobRow
    {
        internal const Int16 VERSION = 1;

        internal fixed byte Id[16];
        internal byte Status;
        internal short OperationType;
        internal int OwnerId;
        internal long CreatedTimestamp;
        internal long StartedTimestamp;
        internal long CompletedTimestamp;
        internal long ParametersOffset;
        internal long ResultOrErrorOffset;
        internal short ResultStatusCode;

        internal const int StructSize = 65;
        internal const int GUID_LENGTH = 16;

        internal JobRow(
            Guid id,
            byte status,
            short operationType,
            int ownerId,
            long createdTimestamp)
        {
            // Zeroes every field first, which leaves StartedTimestamp, CompletedTimestamp and
            // ResultStatusCode at 0 and lets the fixed Id buffer be written through a pointer.
            this = default(JobRow);
            fixed (byte* guidPointer = Id)
                WriteGuid.ToRowField(id, guidPointer);
            Status = status;
            OperationType = operationType;
            OwnerId = ownerId;
            CreatedTimestamp = createdTimestamp;
            // A value of -1 in both offsets means no parameters and no result have been stored
            // yet.
            ParametersOffset = -1;
            ResultOrErrorOffset = -1;
        }

        internal static readonly JobRow Empty = new JobRow { OwnerId = -1 };

        internal static bool IsEmpty(ref JobRow row)
        {
            return row.OwnerId == Empty.OwnerId;
        }

        internal static Guid GetId(ref JobRow row)
        {
            fixed (byte* guidPointer = row.Id)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetIdArray(ref JobRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.Id)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
