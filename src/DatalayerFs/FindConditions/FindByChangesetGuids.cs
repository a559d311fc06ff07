using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changeset rows given their GUIDs.
    /// </summary>
    internal class FindByChangesetGuids : IFindCondition<ChangesetRow>
    {
        private HashSet<Guid> mTargetGuids;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetGuids class.
        /// </summary>
        /// <param name="guids">Guids to filter by.</param>
        internal FindByChangesetGuids(List<Guid> guids)
        {
            // Duplicate GUIDs collapse. An empty list matches no row.
            mTargetGuids = new HashSet<Guid>(guids);
        }

        /// <summary>
        /// Tells whether the GUID of the current changeset is in the list of target GUIDs.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the GUID of the current changeset is in the list. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Stricter than the id-based lookups: only complete rows (state 1) match, and the GUID
            // is read only for them.
            return current.State == 1
                && mTargetGuids.Contains(ChangesetRow.GetGuid(ref current));
        }
    }
}
