using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets based on a <see cref="Predicate"/>'s result on their dates.
    /// </summary>
    internal class FindByChangesetDateCondition : IFindCondition<ChangesetRow>
    {
        private Func<long, Boolean> mCsetDateCondition;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetDateCondition class.
        /// </summary>
        /// <param name="csetDateCondition">Target condition function to verify dates against.</param>
        internal FindByChangesetDateCondition(Func<long, Boolean> csetDateCondition)
        {
            mCsetDateCondition = csetDateCondition;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// Its timestamp matches the condition.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the timestamp of the current changeset matches the condition. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // TimeStamp is passed as stored, in ticks like the bounds of
            // FindByChangesetDateInterval. Unlike that class, this applies no filter on state or
            // negative ids.
            return mCsetDateCondition(current.TimeStamp);
        }
    }
}
