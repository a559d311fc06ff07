/*
 * Matches a trigger row whose Id equals the id given at construction, acting as a find condition
 * over TriggerRow records.
 */
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal sealed class FindByTriggerId : IFindCondition<TriggerRow>
    {
        internal FindByTriggerId(int id)
        {
            mTargetId = id;
        }

        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            return current.Id == mTargetId;
        }

        private readonly int mTargetId;
    }
}
