/*
 * Reads subscriptions: a user's subscription to a repository and subscriptions to an object
 * identified by ObjectType plus id. LookupSubscriptions batches the lookup for many users into a
 * dictionary keyed by SEID.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface ISubscriptionQuery
    {
        SubscriptionInfo GetSubscriptionInfo(uint orgId, RepId repId, SEID user);

        ObjectSubscriptionInfo GetObjectSubscriptionInfo(uint orgId, RepId repId,
            ObjectType objectType, long objectId, SEID user);

        List<ObjectSubscriptionInfo> GetAllObjectSubscriptions(uint orgId, RepId repId,
            ObjectType objectType, long objectId);

        Dictionary<SEID, SubscriptionInfo> LookupSubscriptions(uint orgId, RepId repId,
            ICollection<SEID> users);
    }
}
