/*
 * Matches access token rows whose Id bytes equal the ToByteArray form of a given Guid.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByAccessTokenId : IFindCondition<AccessTokenRow>
    {
        internal FindByAccessTokenId(
            Guid id)
        {
            mId = id.ToByteArray();
        }

        unsafe bool IFindCondition<AccessTokenRow>.Matches(
            ref AccessTokenRow current)
        {
            // The row's fixed buffer is pinned so that its 16 bytes can be read as a span and
            // compared element by element.
            fixed (byte* x = &current.Id.FixedElementField)
            {
                return mId.Span.SequenceEqual(new ReadOnlySpan<byte>(x, 16));
            }
        }

        private readonly ReadOnlyMemory<byte> mId;
    }
}
