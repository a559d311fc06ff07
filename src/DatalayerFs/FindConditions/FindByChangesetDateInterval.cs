using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds changesets within a date interval.
    /// </summary>
    internal class FindByChangesetDateInterval : IFindCondition<ChangesetRow>
    {
        private long mTargetStartDate;
        private long mTargetEndDate;

        /// <summary>
        /// Initializes a new instance of the FindByChangesetDateInterval class.
        /// </summary>
        /// <param name="start">Start of the date interval.</param>
        /// <param name="end">End of the date interval.</param>
        internal FindByChangesetDateInterval(DateTime start, DateTime end)
        {
            // Ticks ignore DateTimeKind, so start and end must already be on the same time basis
            // as the stored TimeStamp values.
            mTargetStartDate = start.Ticks;
            mTargetEndDate = end.Ticks;
        }

        /// <summary>
        /// Tells whether the current changeset matches the condition.
        /// It is within the given date interval.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the current changeset is within the target date interval. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Both bounds are inclusive. If start equals end, only rows at that exact tick match;
            // if start is after end, none do. Shelves (negative ids) and rows not in state 1 are
            // always left out.
            return current.State == 1 &&
                current.ChangesetId >= 0 &&
                current.TimeStamp >= mTargetStartDate &&
                current.TimeStamp <= mTargetEndDate;
        }
    }
}
