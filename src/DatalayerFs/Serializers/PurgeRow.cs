/*
 * Fixed-size, one-byte-packed record of one purge: guid, repository and module ids, three
 * timestamps, owner and status. A RepId of uint.MaxValue marks an empty or deleted row.
 * PurgeWriter changes Status and the timestamps in place as the purge moves from one status to the
 * next.
 */
using System;
using System.Runtime.InteropServices;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// One purge request of an organization and its status.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct PurgeRow
    {
        internal const Int16 VERSION = 1;

        internal fixed byte PurgeId[16];
        internal uint RepId;
        internal uint RepModuleId;
        internal long StartTimeStamp;
        internal long CalculationTimeStamp;
        internal long EndTimeStamp;
        internal int OwnerId;
        internal int Status;

        /// <summary>
        /// 16 + 4 + 4 + 8 + 8 + 8 + 4 + 4 = 56 bytes with Pack = 1.
        /// </summary>
        internal const int StructSize = 56;
        internal const int GUID_LENGTH = 16;

        internal PurgeRow(
            Guid purgeId,
            uint repId,
            uint repModuleId,
            long creationTimeUtc,
            long scheduleTimeUtc,
            long endTimeUtc,
            int ownerSeid,
            int status)
        {
            this = default(PurgeRow);
            fixed (byte* guidPointer = PurgeId)
                WriteGuid.ToRowField(purgeId, guidPointer);
            RepId = repId;
            RepModuleId = repModuleId;
            // The creation time is stored as StartTimeStamp, which PurgeReader sorts on. The
            // schedule time goes to CalculationTimeStamp, which SetAsReadyToPurge and
            // QueuePurgeRequest later overwrite.
            StartTimeStamp = creationTimeUtc;
            CalculationTimeStamp = scheduleTimeUtc;
            EndTimeStamp = endTimeUtc;
            OwnerId = ownerSeid;
            Status = status;
        }

        /// <summary>
        /// RepId is unsigned, so uint.MaxValue is the all-ones value that PurgeWriter's comments
        /// call -1.
        /// </summary>
        internal static readonly PurgeRow Empty = new PurgeRow { RepId = uint.MaxValue };

        internal static bool IsEmpty(ref PurgeRow row)
        {
            return row.RepId == Empty.RepId;
        }

        internal static Guid GetId(ref PurgeRow row)
        {
            fixed (byte* guidPointer = row.PurgeId)
                return ReadGuid.FromRowField(guidPointer);
        }

        internal static byte[] GetPurgeIdArray(ref PurgeRow row)
        {
            byte[] result = new byte[GUID_LENGTH];
            fixed (byte* guidPointer = row.PurgeId)
                Marshal.Copy((IntPtr)guidPointer, result, 0, GUID_LENGTH);
            return result;
        }
    }
}
