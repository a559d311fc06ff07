/*
 * Matches a review row whose stored GUID bytes equal a given Guid, comparing the bytes one by one
 * through a pinned pointer against the array produced once by Guid.ToByteArray.
 */
using DatalayerFs.Serializers;

using System;

namespace DatalayerFs.FindConditions
{
    internal class FindByReviewGuid : IFindCondition<ReviewRow>
    {
        internal FindByReviewGuid(Guid reviewGuid)
        {
            mTargetGuid = reviewGuid.ToByteArray();
        }

        unsafe bool IFindCondition<ReviewRow>.Matches(ref ReviewRow current)
        {
            fixed (byte* bytePointer = current.Guid)
            {
                // ToByteArray yields 16 bytes, so exactly 16 bytes of the row's Guid are read and
                // the first difference fails the match.
                for (int i = 0; i < mTargetGuid.Length; i++)
                {
                    if (bytePointer[i] != mTargetGuid[i])
                        return false;
                }
            }
            return true;
        }

        byte[] mTargetGuid;
    }
}
