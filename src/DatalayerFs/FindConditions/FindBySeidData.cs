using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// The SEID with the given data and kind (user or group).
    /// </summary>
    internal class FindBySeidData : IFindCondition<SeidRow>
    {
        internal FindBySeidData(string data, bool isGroup)
        {
            mData = data;
            mIsGroup = isGroup;
        }

        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return current.Data == mData && current.IsGroup == mIsGroup;
        }

        readonly string mData;
        readonly bool mIsGroup;
    }
}
