/*
 * Matches revision rows whose ChangesetId equals the id fixed at construction, using a plain
 * equality test instead of a caller-supplied predicate.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByRevisionChangesetId : IFindCondition<RevisionRow>
    {
        internal FindByRevisionChangesetId(int csetId)
        {
            mTargetCsetId = csetId;
        }

        bool IFindCondition<RevisionRow>.Matches(ref RevisionRow current)
        {
            return current.ChangesetId == mTargetCsetId;
        }

        int mTargetCsetId;
    }
}
