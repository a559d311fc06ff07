/*
 * Matches the same fields as the type-and-repository condition plus a position: a row matches only
 * when its trigger type, event type, position and repository type all equal the constructor's
 * values.
 */
using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal sealed class FindByTriggerTypePositionAndRepositoryType : IFindCondition<TriggerRow>
    {
        internal FindByTriggerTypePositionAndRepositoryType(
            EnumTriggerType type,
            EnumTriggerEventType eventType,
            int position,
            RepositoryType repositoryType)
        {
            mTargetType = (byte)type;
            mTargetEventType = (byte)eventType;
            // Unlike the enum fields, the position stays an int and is compared with the row's
            // Position unchanged.
            mTargetPosition = position;
            mTargetRepositoryType = (byte)repositoryType;
        }

        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            // For example, with position 2, a row whose other fields agree but whose Position is 3
            // is rejected.
            return current.Type == mTargetType &&
                current.EventType == mTargetEventType &&
                current.Position == mTargetPosition &&
                current.RepositoryType == mTargetRepositoryType;
        }

        private readonly byte mTargetType;
        private readonly byte mTargetEventType;
        private readonly int mTargetPosition;
        private readonly byte mTargetRepositoryType;
    }
}
