/*
 * Matches trigger rows on three fields at once: type, event type and position must all equal the
 * values given at construction. The type and event type are narrowed to bytes once, and the
 * position is compared as an int, so a row that differs only in position does not match.
 */
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByTriggerTypeAndPosition : IFindCondition<TriggerRow>
    {
        internal FindByTriggerTypeAndPosition(
            EnumTriggerType type, EnumTriggerEventType eventType, int position)
        {
            mTargetType = (byte)type;
            mTargetEventType = (byte)eventType;
            mTargetPosition = position;
        }

        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            return current.Type == mTargetType &&
                current.EventType == mTargetEventType &&
                current.Position == mTargetPosition;
        }

        byte mTargetType;
        byte mTargetEventType;
        int mTargetPosition;
    }
}
