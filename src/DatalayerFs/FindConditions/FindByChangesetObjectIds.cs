using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changeset rows given their object ids.
    /// </summary>
    internal class FindByChangesetObjectIds : IFindCondition<ChangesetRow>
    {
        private HashSet<int> mTargetCsetObjIds;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetObjectIds class.
        /// </summary>
        /// <param name="objIds">Object ids to filter by.</param>
        internal FindByChangesetObjectIds(List<int> objIds) : this(new HashSet<int>(objIds))
        {

        }

        /// <summary>
        /// Initializes a new instance of the FindByChangesetObjectIds class.
        /// </summary>
        /// <param name="objIds">Hast set of object ids to filter by.</param>
        internal FindByChangesetObjectIds(HashSet<int> objIds)
        {
            // The set is kept by reference, so changing it after construction changes which rows
            // match. The List overload builds its own set and collapses duplicates.
            mTargetCsetObjIds = objIds;
        }

        /// <summary>
        /// Tells whether the object id of the current changeset is in the list of target object ids.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the object id of the current changeset is in the list. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // State is checked first, so state 2 rows skip the lookup. An empty set matches
            // nothing.
            return current.State != 2 &&
                mTargetCsetObjIds.Contains(current.Id);
        }
    }
}
