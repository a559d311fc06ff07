using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// The access token with the given id, if it belongs to the given owner SEID.
    /// </summary>
    internal class FindByAccessTokenIdAndOwner : IFindCondition<AccessTokenRow>
    {
        internal FindByAccessTokenIdAndOwner(Guid tokenId, int ownerId)
        {
            mTokenId = tokenId;
            mOwnerId = ownerId;
        }

        bool IFindCondition<AccessTokenRow>.Matches(ref AccessTokenRow current)
        {
            return current.OwnerId == mOwnerId && AccessTokenRow.GetId(ref current) == mTokenId;
        }

        readonly Guid mTokenId;
        readonly int mOwnerId;
    }
}
