/*
 * Matches trigger rows whose type and event type equal the values given at construction. Both enum
 * values are narrowed to bytes once in the constructor, and each Matches call compares them with
 * the row's Type and EventType fields.
 */
using Codice.CM.Common;
using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    internal class FindByTriggerType : IFindCondition<TriggerRow>
    {
        internal FindByTriggerType(EnumTriggerType type, EnumTriggerEventType eventType)
        {
            mTargetType = (byte)type;
            mTargetEventType = (byte)eventType;
        }

        bool IFindCondition<TriggerRow>.Matches(ref TriggerRow current)
        {
            return current.Type == mTargetType && current.EventType == mTargetEventType;
        }

        byte mTargetType;
        byte mTargetEventType;
    }
}
