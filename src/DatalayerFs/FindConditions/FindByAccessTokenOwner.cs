/*
 * Accepts an access token row only when its OwnerId exactly equals the id given at construction.
 * No other field of the row is read.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Access tokens of one owner SEID.
    /// </summary>
    internal class FindByAccessTokenOwner : IFindCondition<AccessTokenRow>
    {
        internal FindByAccessTokenOwner(int value)
        {
            mValue = value;
        }

        bool IFindCondition<AccessTokenRow>.Matches(ref AccessTokenRow current)
        {
            return current.OwnerId == mValue;
        }

        readonly int mValue;
    }
}
