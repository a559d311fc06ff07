/*
 * Matches job rows whose raw 16-byte Id equals the target Guid's byte form.
 */
using System;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions;

internal class FindByJobId : IFindCondition<JobRow>
{
    private readonly byte[] mTargetJobId;

    internal FindByJobId(Guid jobId)
    {
        mTargetJobId = jobId.ToByteArray();
    }

    unsafe bool IFindCondition<JobRow>.Matches(ref JobRow current)
    {
        fixed (byte* id = current.Id)
        {
            // Compares exactly 16 bytes, the length Guid.ToByteArray returns.
            return new ReadOnlySpan<byte>(id, 16).SequenceEqual(mTargetJobId);
        }
    }
}
