/*
 * Answers read-only subscription questions. It maps SEIDs to numeric user ids through SeidCache,
 * reads rows from memory-mapped storage files through the serializer readers, and turns those rows
 * back into info objects. General subscriptions and per-object subscriptions are kept in separate
 * files. For general subscriptions, RepId.Invalid selects the server-level file and the
 * organization-wide SEID mapping, using helpers shared with SubscriptionStore. A user with no id
 * yet, or a row that reads as empty, yields null or is skipped.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs
{
    internal class SubscriptionQuery : ISubscriptionQuery
    {
        internal SubscriptionQuery(
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        SubscriptionInfo ISubscriptionQuery.GetSubscriptionInfo(
            uint orgId, RepId repId, SEID user)
        {
            // A user with no id in this scope cannot have a subscription row, so null is returned
            // without reading the file.
            if (!TryGetSeidId(orgId, repId, user, out int userId))
                return null;

            SubscriptionRow subscription = SubscriptionReader.ReadFirst(
                new FindSubscription(userId), GetStorageFile(orgId, repId));

            // ReadFirst's result is checked with IsEmpty to tell that no matching row was found.
            if (SubscriptionRow.IsEmpty(ref subscription))
                return null;

            return new SubscriptionInfo
            {
                User = user,
                RepId = repId,
                SubscriptionType = (SubscriptionType)subscription.Type
            };
        }

        ObjectSubscriptionInfo ISubscriptionQuery.GetObjectSubscriptionInfo(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            SEID user)
        {
            // Object subscriptions always use the repository-level SEID mapping, with no
            // RepId.Invalid branch as in GetSubscriptionInfo.
            if (!mSeidCache.TryGetRepositorySeidId(
                    orgId, repId, user, out int userId))
            {
                return null;
            }

            ObjectSubscriptionRow objectSub = ObjectSubscriptionReader.ReadFirst(
                new FindObjectSubscription(objectType, objectId, userId),
                mStorageFiles.GetRepositoryObjectSubscriptionsFile(orgId, repId));

            if (ObjectSubscriptionRow.IsEmpty(ref objectSub))
                return null;

            return new ObjectSubscriptionInfo
            {
                User = user,
                RepId = repId,
                ObjectType = (ObjectType)objectSub.ObjectType,
                ObjectId = objectId,
                Reason = (ObjectSubscriptionReason)objectSub.Reason
            };
        }

        List<ObjectSubscriptionInfo> ISubscriptionQuery.GetAllObjectSubscriptions(
            uint orgId, RepId repId, ObjectType objectType, long objectId)
        {
            List<ObjectSubscriptionRow> objectSubscriptionRows = ObjectSubscriptionReader.Read(
                new FindObjectSubscriptionByObjectId(objectType, objectId),
                mStorageFiles.GetRepositoryObjectSubscriptionsFile(orgId, repId));

            List<ObjectSubscriptionInfo> result = new List<ObjectSubscriptionInfo>(
                objectSubscriptionRows.Count);

            foreach (ObjectSubscriptionRow objectSubscriptionRow in objectSubscriptionRows)
            {
                // Each row's user id is mapped back to a SEID. Rows whose id maps to no SEID are
                // skipped, so the result can be shorter than the rows read.
                SEID seid = mSeidCache.GetRepositorySeid(
                    orgId, repId, objectSubscriptionRow.UserId);

                if (seid == null)
                    continue;

                ObjectSubscriptionReason reason =
                    (ObjectSubscriptionReason)objectSubscriptionRow.Reason;

                result.Add(new ObjectSubscriptionInfo
                {
                    User = seid,
                    RepId = repId,
                    ObjectType = (ObjectType)objectSubscriptionRow.ObjectType,
                    ObjectId = objectId,
                    Reason = reason
                });
            }

            return result;
        }

        Dictionary<SEID, SubscriptionInfo> ISubscriptionQuery.LookupSubscriptions(
            uint orgId, RepId repId, ICollection<SEID> users)
        {
            Dictionary<SEID, SubscriptionInfo> notificationSubscriptions =
                new Dictionary<SEID, SubscriptionInfo>();

            // Users without an id are dropped before the read, so only users that already have one
            // are looked up. If none has an id, the file is still read, with an empty id list.
            List<int> userIds = new List<int>(users.Count);
            foreach (SEID seid in users)
            {
                if (TryGetSeidId(orgId, repId, seid, out int userId))
                    userIds.Add(userId);
            }

            List<SubscriptionRow> subscriptionsRow = SubscriptionReader.Read(
                new FindNotificationSubscriptions(userIds), 
                GetStorageFile(orgId, repId));

            foreach (SubscriptionRow subscription in subscriptionsRow)
            {
                SubscriptionRow notificationSubscription = subscription;

                if (SubscriptionRow.IsEmpty(ref notificationSubscription))
                    continue;

                // GetSeid resolves the id in the same scope TryGetSeidId used for this repId.
                SEID user = GetSeid(orgId, repId, notificationSubscription.UserId);

                if (user == null)
                    continue;

                // Dictionary.Add throws ArgumentException if two rows map to the same SEID.
                notificationSubscriptions.Add(user,
                    new SubscriptionInfo
                    {
                        User = user,
                        RepId = repId,
                        SubscriptionType = (SubscriptionType)notificationSubscription.Type
                    });
            }

            return notificationSubscriptions;
        }

        bool TryGetSeidId(uint orgId, RepId repId, SEID user, out int userId)
        {
            return SubscriptionStore.TryGetSeidId(
                mSeidCache, orgId, repId, user, out userId);
        }

        IMemoryMappedStorageFile GetStorageFile(uint orgId, RepId repId)
        {
            return SubscriptionStore.GetStorageFile(
                mStorageFiles, orgId, repId);
        }

        /// <summary>
        /// Reverse of TryGetSeidId: RepId.Invalid picks the organization-wide mapping, and any
        /// other repId picks the repository one.
        /// </summary>
        SEID GetSeid(uint orgId, RepId repId, int userId)
        {
            if (!repId.Equals(RepId.Invalid))
                return mSeidCache.GetRepositorySeid(orgId, repId, userId);

            return mSeidCache.GetRepositoriesSeid(orgId, userId);
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
    }
}
