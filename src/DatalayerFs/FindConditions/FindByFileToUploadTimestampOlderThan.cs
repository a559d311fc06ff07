/*
 * Matches upload rows stamped strictly before a given instant by raw ticks. A row whose Timestamp
 * equals the date's ticks does not match, and the DateTime's Kind is not checked.
 */
using System;

using Codice.CM.Common;

using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByFileToUploadTimestampOlderThan : IFindCondition<FileToUploadInfoRow>
    {
        internal FindByFileToUploadTimestampOlderThan(DateTime utcDate)
        {
            mUtcDateTicks = utcDate.Ticks;
        }

        bool IFindCondition<FileToUploadInfoRow>.Matches(
            ref FileToUploadInfoRow current)
        {
            return mUtcDateTicks > current.Timestamp;
        }

        readonly long mUtcDateTicks;
    }
}
