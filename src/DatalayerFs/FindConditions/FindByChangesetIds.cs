using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changeset rows given their ids.
    /// </summary>
    internal class FindByChangesetIds : IFindCondition<ChangesetRow>
    {
        private readonly HashSet<int> mTargetCsetIds;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetIds class.
        /// </summary>
        /// <param name="ids">Ids to filter by.</param>
        internal FindByChangesetIds(HashSet<int> ids)
        {
            // The set is kept by reference, so changing it after construction changes which rows
            // match.
            mTargetCsetIds = ids;
        }

        internal FindByChangesetIds(HashSet<long> ids)
        {
            // This overload copies into a new set, so later changes to ids do not affect matching.
            var changethIds = new HashSet<int>(ids.Count);
            foreach (var id in ids)
            {
                changethIds.Add((int)id);
            }
            mTargetCsetIds = changethIds;
        }

        internal FindByChangesetIds(List<int> ids)
        {
            // Duplicates in the list collapse. An empty list matches no row.
            mTargetCsetIds = new HashSet<int>(ids);
        }

        /// <summary>
        /// Tells whether the current changeset id is in the list of target changeset ids.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the id of the current changeset is in the list. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Only state 2 is excluded, so state 0 rows and shelves whose stored id is in the set
            // still match.
            return current.State != 2 &&
                mTargetCsetIds.Contains(current.ChangesetId);
        }
    }
}
