/*
 * Matches a seid row only when its Id equals the id given at construction.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindBySeidId : IFindCondition<SeidRow>
    {
        internal FindBySeidId(int id)
        {
            mTargetId = id;
        }

        bool IFindCondition<SeidRow>.Matches(ref SeidRow current)
        {
            return current.Id == mTargetId;
        }

        int mTargetId;
    }
}
