using System;
using System.Collections.Generic;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets that do not have a list of given branch ids.
    /// </summary>
    internal class FindByChangesetNotInBranchIdsList : IFindCondition<ChangesetRow>
    {
        private HashSet<int> mBranchIdsToIgnore;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetNotInBranchIdsList class.
        /// </summary>
        /// <param name="brIds">Hash set of branch ids to ignore.</param>
        internal FindByChangesetNotInBranchIdsList(HashSet<int> brIds)
        {
            // The set is kept by reference, so changing it after construction changes which rows
            // are ignored.
            mBranchIdsToIgnore = brIds;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// It does not belong to any of the target branches.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the branch id of the current changeset is not in the target hash set. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // An empty set lets every row through. No state check is made, so this only narrows
            // the conditions it is combined with.
            return !mBranchIdsToIgnore.Contains(current.BranchId);
        }
    }
}
