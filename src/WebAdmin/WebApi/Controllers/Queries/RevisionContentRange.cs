/*
 * Converts byte positions in a revision into fixed-size segment coordinates and resolves requested
 * byte ranges into inclusive bounds. Segment numbers come from dividing a byte index by
 * MaxSegmentSize and rounding down. Offsets and sizes are measured from the start of a segment.
 * The not-satisfiable helper reports the total revision size in a Content-Range header.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace WebAdmin.WebApi.Controllers.Queries
{
    internal static class RevisionContentRange
    {
        internal const int MaxSegmentSize = 4194304;

        internal static bool IsValidRange(long revisionSize, long from, long to)
        {
            // Both ends are inclusive, so for a revision of size 100 a valid range ends at byte 99
            // at most.
            return from >= 0 && from <= to && to < revisionSize;
        }        

        internal static ulong GetSegment(long byteIndex)
        {
            return (ulong)Math.Floor(byteIndex / (double)MaxSegmentSize);
        }

        internal static int GetFirstSegmentOffset(long fromByte, ulong firstSegment)
        {
            return (int)(fromByte - (long)(firstSegment * MaxSegmentSize));
        }

        internal static int GetLastSegmentDataSize(long toByte, ulong lastSegment, int offset)
        {
            // The +1 is needed because toByte is inclusive; the offset is nonzero only when the
            // range starts inside this same segment.
            return (int)(toByte - (long)(lastSegment * MaxSegmentSize) + 1) - offset;
        }

        internal static (long fromByte, long toByte) GetRange(long revisionSize,
            long? requestedFromByte,
            long? requestedToByte)
        {
            if (requestedFromByte.HasValue && requestedToByte.HasValue)
            {
                return (requestedFromByte.Value, requestedToByte.Value);
            }
            if (requestedFromByte.HasValue)
            {
                return (requestedFromByte.Value, revisionSize - 1);
            }
            if (requestedToByte.HasValue)
            {
                // When only an end value is given, it is read as a count of trailing bytes: size
                // 1000 with 200 gives bytes 800 to 999.
                return (revisionSize - requestedToByte.Value, revisionSize - 1);
            }

            // With no bounds requested, the whole revision is returned.
            return (0, revisionSize - 1);
        }

        internal static void AddRangeNotSatisfiableHeaders(IHeaderDictionary headers, long revSize)
        {
            headers.Add("Content-Length", "0");
            headers.Add("StatusCode", "416");
            headers.Add("Content-Range", $"bytes */{revSize}");
        }
    }
}
