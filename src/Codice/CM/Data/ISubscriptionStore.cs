/*
 * Creates or updates a user's subscription to a repository, with a SubscriptionType, or to one
 * object, with an ObjectSubscriptionReason. Each call returns the stored info, and Create and
 * Update take identical arguments, so the choice depends on whether a record exists.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISubscriptionStore
    {
        ObjectSubscriptionInfo CreateObjectSubscription(uint orgId, RepId repId, ObjectType objectType,
            long objectId, ObjectSubscriptionReason reason, SEID user);

        ObjectSubscriptionInfo UpdateObjectSubscription(uint orgId, RepId repId, ObjectType objectType,
            long objectId, ObjectSubscriptionReason reason, SEID user);

        SubscriptionInfo CreateSubscription(uint orgId, RepId repId, SubscriptionType type, SEID user);

        SubscriptionInfo UpdateSubscription(uint orgId, RepId repId, SubscriptionType type, SEID user);
    }
}
