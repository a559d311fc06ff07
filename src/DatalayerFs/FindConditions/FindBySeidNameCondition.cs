using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// SEIDs whose data (the user or group name) passes the condition.
    /// </summary>
    internal class FindBySeidNameCondition : IFindCondition<SeidRow>
    {
        internal FindBySeidNameCondition(Func<string, bool> condition)
        {
            mCondition = condition;
        }

        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return mCondition(current.Data);
        }

        readonly Func<string, bool> mCondition;
    }
}
