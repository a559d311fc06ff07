/*
 * Label filter that copies the changeset ids into a hash set once, so each row matches by one set
 * lookup on its changeset id. FindByLabelBranch builds it from the changesets of the chosen
 * branches.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Labels applied to the changesets of the set.
    /// </summary>
    internal class FindByLabelChangesetIds : IFindCondition<LabelRow>
    {
        internal FindByLabelChangesetIds(IEnumerable<int> ids)
        {
            mIds = new HashSet<int>(ids);
        }

        internal FindByLabelChangesetIds(IEnumerable<long> ids)
        {
            mIds = new HashSet<int>();
            // Each long is narrowed to int to match the row's int changeset id; duplicates
            // collapse in the set.
            foreach (long id in ids)
                mIds.Add((int)id);
        }

        bool IFindCondition<LabelRow>.Matches(ref LabelRow current)
        {
            return mIds.Contains(current.ChangesetId);
        }

        readonly HashSet<int> mIds;
    }
}
