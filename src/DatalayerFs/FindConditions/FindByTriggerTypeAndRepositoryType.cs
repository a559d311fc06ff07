/*
 * Matches trigger rows by trigger type, event type and repository type together. Each enum is cast
 * to a byte at construction, and all three values must equal the row's fields.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal sealed class FindByTriggerTypeAndRepositoryType : IFindCondition<TriggerRow>
    {
        internal FindByTriggerTypeAndRepositoryType(
            EnumTriggerType type,
            EnumTriggerEventType eventType,
            RepositoryType repositoryType)
        {
            mTargetType = (byte)type;
            mTargetEventType = (byte)eventType;
            mTargetRepositoryType = (byte)repositoryType;
        }

        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            // The && chain stops at the first field that differs, so a row of another trigger type
            // fails without the later comparisons.
            return current.Type == mTargetType &&
                current.EventType == mTargetEventType &&
                current.RepositoryType == mTargetRepositoryType;
        }

        private readonly byte mTargetType;
        private readonly byte mTargetEventType;
        private readonly byte mTargetRepositoryType;
    }
}
