/*
 * Writes subscriptions as the counterpart of SubscriptionQuery, and holds the scope helpers both
 * classes share. Each public write first registers writing activity, then resolves the user's
 * numeric id, builds a row and hands it to a writer for the matching storage file. Create methods
 * get the id through SeidStore, which may create a new SEID entry. Update methods only look the id
 * up, and return null when the user has none or the writer reports no row updated. Throughout,
 * RepId.Invalid marks server-level subscriptions: it picks the repositories-wide SEID scope, the
 * server subscriptions file and ForRepositories activity.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.WritingActivity;

namespace DatalayerFs
{
    internal class SubscriptionStore : ISubscriptionStore
    {
        internal SubscriptionStore(
            StorageFiles storageFiles,
            SeidCache seidCache,
            RegisterWritingActivity registerWritingActivity,
            ISequences sequences,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mRegisterWritingActivity = registerWritingActivity;
            // SeidStore is built here and shares storageFiles and seidCache with this class.
            mSeidStore = new SeidStore(
                sequences, storageFiles, seidCache, seidActivator, seidCreationLock);
        }

        ObjectSubscriptionInfo ISubscriptionStore.CreateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user)
        {
            // Activity is registered before anything else runs, so it is recorded even when a
            // later step fails or, in updates, finds nothing to change.
            RegisterWritingActivity(orgId, repId);

            // Object subscriptions always use the repository SEID scope, with no RepId.Invalid
            // branch as in CreateSubscription.
            int userId = mSeidStore.GetOrCreateSeid(
                orgId, repId, user, UserCreationControl.Active.DontForce);

            // The row stores objectType and reason as bytes and objectId as an int.
            ObjectSubscriptionRow objectSubscriptionRow =
                new ObjectSubscriptionRow(userId, (byte)objectType, (int)objectId, (byte)reason);

            ObjectSubscriptionWriter.Write(ref objectSubscriptionRow,
                mStorageFiles.GetRepositoryObjectSubscriptionsFile(orgId, repId));

            return new ObjectSubscriptionInfo
            {
                User = user,
                RepId = repId,
                ObjectType = objectType,
                ObjectId = objectId,
                Reason = reason
            };
        }

        ObjectSubscriptionInfo ISubscriptionStore.UpdateObjectSubscription(
            uint orgId,
            RepId repId,
            ObjectType objectType,
            long objectId,
            ObjectSubscriptionReason reason,
            SEID user)
        {
            RegisterWritingActivity(orgId, repId);

            // Updating never creates a SEID: a user unknown in the repository scope gets null, and
            // nothing is written.
            if (!mSeidCache.TryGetRepositorySeidId(
                    orgId, repId, user, out int userId))
            {
                return null;
            }

            ObjectSubscriptionRow objectSubscriptionRow =
                new ObjectSubscriptionRow(userId, (byte)objectType, (int)objectId, (byte)reason);

            bool bUpdated = ObjectSubscriptionWriter.Update(ref objectSubscriptionRow,
                mStorageFiles.GetRepositoryObjectSubscriptionsFile(orgId, repId));

            // Null is also returned when the writer found no matching row to update.
            if (!bUpdated)
                return null;

            return new ObjectSubscriptionInfo
            {
                User = user,
                RepId = repId,
                ObjectType = objectType,
                ObjectId = objectId,
                Reason = reason
            };
        }

        SubscriptionInfo ISubscriptionStore.CreateSubscription(
            uint orgId, RepId repId, SubscriptionType type, SEID user)
        {
            RegisterWritingActivity(orgId, repId);

            int userId = GetOrCreateSeid(orgId, repId, user);

            SubscriptionRow subscription = new SubscriptionRow
            {
                UserId = userId,
                Type = (byte)type
            };

            SubscriptionWriter.Write(ref subscription,
                GetStorageFile(orgId, repId));

            return new SubscriptionInfo
            {
                User = user,
                RepId = repId,
                SubscriptionType = type
            };
        }

        int GetOrCreateSeid(uint orgId, RepId repId, SEID user)
        {
            // A valid repId gets a repository-scoped SEID; RepId.Invalid gets one in the
            // organization-wide repositories scope.
            if (!repId.Equals(RepId.Invalid))
            {
                return mSeidStore.GetOrCreateSeid(orgId, repId, user, UserCreationControl.Active.DontForce);
            }

            return mSeidStore.GetOrCreateRepositoriesSeid(orgId, user, UserCreationControl.Active.DontForce);
        }

        SubscriptionInfo ISubscriptionStore.UpdateSubscription(
            uint orgId, RepId repId, SubscriptionType type, SEID user)
        {
            RegisterWritingActivity(orgId, repId);

            if (!TryGetSeidId(orgId, repId, user, out int userId))
                return null;

            SubscriptionRow notificationSubscription = new SubscriptionRow
            {
                UserId = userId,
                Type = (byte)type
            };

            bool bUpdated = SubscriptionWriter.Update(ref notificationSubscription,
                GetStorageFile(orgId, repId));

            if (!bUpdated)
                return null;

            return new SubscriptionInfo
            {
                User = user,
                RepId = repId,
                SubscriptionType = type
            };
        }

        bool TryGetSeidId(uint orgId, RepId repId, SEID user, out int userId)
        {
            return TryGetSeidId(mSeidCache, orgId, repId, user, out userId);
        }

        /// <summary>
        /// Shared with SubscriptionQuery so that reads and writes resolve ids in the same scope for
        /// a given repId.
        /// </summary>
        internal static bool TryGetSeidId(SeidCache seidCache, uint orgId, RepId repId, SEID user, out int userId)
        {
            if (!repId.Equals(RepId.Invalid))
                return seidCache.TryGetRepositorySeidId(orgId, repId, user, out userId);

            return seidCache.TryRepositoriesGetSeidId(orgId, user, out userId);
        }

        IMemoryMappedStorageFile GetStorageFile(uint orgId, RepId repId)
        {
            return GetStorageFile(mStorageFiles, orgId, repId);
        }

        /// <summary>
        /// Also shared with SubscriptionQuery: a valid repId selects the repository subscriptions
        /// file, and RepId.Invalid selects the organization's server file.
        /// </summary>
        internal static IMemoryMappedStorageFile GetStorageFile(StorageFiles storageFiles, uint orgId, RepId repId)
        {
            if (!repId.Equals(RepId.Invalid))
                return storageFiles.GetRepositorySubscriptionsFile(orgId, repId);

            return storageFiles.GetServerSubscriptionsFile(orgId);
        }

        void RegisterWritingActivity(uint orgId, RepId repId)
        {
            // A null mRegisterWritingActivity turns registration into a no-op in both branches.
            if (repId.Equals(RepId.Invalid))
            {
                if (mRegisterWritingActivity != null)
                    mRegisterWritingActivity.ForRepositories(orgId);

                return;
            }

            if (mRegisterWritingActivity != null)
                mRegisterWritingActivity.For(orgId, repId);
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        readonly SeidStore mSeidStore;
        readonly RegisterWritingActivity mRegisterWritingActivity;
    }
}
