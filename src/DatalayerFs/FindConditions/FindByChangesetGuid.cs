/*
 * Part of the changeset guid filter: a row matches when its 16 guid bytes, pinned and read in
 * place through a pointer, equal the target bytes.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal partial class FindByChangesetGuid
    {
        unsafe bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            fixed (byte* guid = current.Guid)
            {
                return new ReadOnlySpan<byte>(mTargetGuid).SequenceEqual(new ReadOnlySpan<byte>(guid, 16));
            }
        }
    }
}
