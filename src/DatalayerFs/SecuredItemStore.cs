/*
 * Records that an item is secured with a given ACL, an optional branch and an optional tag, and
 * returns the id of the row that holds this. The tag text goes to the repository's tags file, and
 * the row in the secured-items file stores only its offset. The owner is turned into a stored id
 * through a SeidStore built on each call. SecuredItemWriter either finds a matching existing row
 * or writes a new one, and the ACL id cache is refreshed only when a new row is written.
 */
using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.WritingActivity;
using Codice.CM.Server;

namespace DatalayerFs
{
    internal class SecuredItemStore : ISecuredItemStore
    {
        internal SecuredItemStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            AclIdCache aclIdCache,
            ILockPerOrganization seidCreationLock,
            RegisterWritingActivity registerWritingActivity)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mSeidActivator = seidActivator;
            mAclIdCache = aclIdCache;
            mSeidCreationLock = seidCreationLock;
            mRegisterWritingActivity = registerWritingActivity;
        }

        long ISecuredItemStore.GetIdOrCreateSecuredItem(
            uint orgId,
            RepId repId,
            long itemId,
            long? brId,
            string tag,
            long aclId,
            SEID owner)
        {
            if (mRegisterWritingActivity != null)
            {
                mRegisterWritingActivity.For(orgId, repId);
            }

            // A null or empty tag is stored as -1; any other tag is written before it is known
            // whether the row already exists.
            int tagOffset = string.IsNullOrEmpty(tag)
                ? -1 : (int)NameWriter.Write(
                    tag,
                    mStorageFiles.GetRepositorySecuredItemTagsFile(orgId, repId));

            SeidStore seidStore = new SeidStore(
                mSequences,
                mStorageFiles,
                mSeidCache,
                mSeidActivator,
                mSeidCreationLock);

            IMemoryMappedStorageFile file =
                mStorageFiles.GetRepositorySecuredItemsFile(orgId, repId);

            // A fresh id is drawn on every call and compared below to tell a new row from an
            // existing one.
            int id = mSequences.GetNextRepositoryObjectId(orgId, repId);

            // Ids are narrowed to int, a missing branch becomes -1, and the timestamp is stored as
            // ticks.
            SecuredItemRow securedItem = SecuredItemWriter.GetExistingOrWriteNew(
                id,
                (int)itemId,
                (int)aclId,
                (int)brId.GetValueOrDefault(-1),
                tagOffset,
                seidStore.GetOrCreateSeid(
                    orgId,
                    repId,
                    owner,
                    UserCreationControl.Active.Force),
                SystemDateTime.GetDateTime().Ticks,
                file);

            // The returned row carries the id just drawn only when it was written now, so only
            // then is the item's ACL pushed into the cache.
            if (securedItem.Id == id)
            {
                mAclIdCache.UpdateRepositoryObjectAclId(
                    orgId, repId, securedItem.ItemId, securedItem.AclId);

                return securedItem.Id;
            }

            // An existing row keeps its tag when no tag was given or the offsets already match;
            // otherwise only its tag offset is rewritten.
            if (tagOffset == -1 || securedItem.TagOffset == tagOffset)
            {
                return securedItem.Id;
            }

            SecuredItemWriter.UpdateTag(
                securedItem.Id, tagOffset, file);

            return securedItem.Id;
        }

        readonly ISequences mSequences;
        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        readonly SeidActivator mSeidActivator;
        readonly AclIdCache mAclIdCache;
        readonly ILockPerOrganization mSeidCreationLock;

        readonly RegisterWritingActivity mRegisterWritingActivity;
    }
}
