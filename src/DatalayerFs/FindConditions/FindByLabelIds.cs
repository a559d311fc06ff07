/*
 * Label filter that closes the attribute and replication builders: their id sets are copied into
 * this hash set, and each row then matches by one lookup on its object id.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels whose object id is in the set.
    /// </summary>
    internal class FindByLabelIds : IFindCondition<LabelRow>
    {
        internal FindByLabelIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByLabelIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Ids given as long are narrowed to int so they compare with the row's int Id.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mIds.Contains(current.Id);
        }

        readonly HashSet<int> mIds;
    }
}
