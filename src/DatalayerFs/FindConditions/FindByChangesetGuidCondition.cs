using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on a <see cref="Predicate"/>'s result on their GUIDs.
    /// </summary>
    internal class FindByChangesetGuidCondition : IFindCondition<ChangesetRow>
    {
        private Func<Guid, Boolean> mCsetGuidCondition;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetGuidCondition class.
        /// </summary>
        /// <param name="csetGuidCondition">Target condition function to verify GUIDs against.</param>
        internal FindByChangesetGuidCondition(Func<Guid, Boolean> csetGuidCondition)
        {
            mCsetGuidCondition = csetGuidCondition;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// Its GUID matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the GUID of the current changeset matches the condition. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // The GUID is read from every row, whatever its state. FindByChangesetGuids checks for
            // state 1 before reading it.
            return mCsetGuidCondition(ChangesetRow.GetGuid(ref current));
        }
    }
}
