/*
 * Persists, updates and deletes an organization's access tokens in per-organization storage files.
 * Saving writes the description to a separate descriptions file first and stores the returned
 * offset in the token record, together with the owner's repositories-level seid id, which is
 * created when missing. Deletions locate a record offset through a find condition and remove it
 * only when one is found, returning whether anything was deleted. Every write path first reports
 * writing activity for the organization's repositories level when a reporter was supplied.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;
using DatalayerFs.FindConditions;
using DatalayerFs.WritingActivity;

namespace DatalayerFs
{
    internal sealed class AccessTokenStore : IAccessTokenStore
    {
        /// <summary>
        /// Builds a private SeidStore over the same sequences, files, seid cache and creation lock,
        /// so owner seids created on save go into the same seid cache that deletions read from.
        /// </summary>
        internal AccessTokenStore(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            SeidActivator seidActivator,
            ILockPerOrganization seidCreationLock,
            RegisterWritingActivity registerWritingActivity)
        {
            mStorageFiles = storageFiles;
            mRegisterWritingActivity = registerWritingActivity;
            mSeidCache = seidCache;
            mSeidStore = new SeidStore(
                sequences,
                storageFiles,
                seidCache,
                seidActivator,
                seidCreationLock);
        }

        void IAccessTokenStore.SaveAccessToken(uint orgId, AccessTokenInfo accessTokenInfo)
        {
            RegisterWritingActivity(orgId);

            // The description goes first because the token record keeps only the returned offset
            // into the descriptions file, not the text itself.
            long descriptionOffset = NameWriter.Write(
                accessTokenInfo.Description,
                mStorageFiles.GetAccessTokensDescriptionsFile(orgId));

            int ownerSeidId = mSeidStore.GetOrCreateRepositoriesSeid(
                orgId, accessTokenInfo.Owner, UserCreationControl.Active.Force);

            // Timestamps are stored as DateTime ticks, so their DateTimeKind is not kept in the
            // record.
            AccessTokenWriter.Write(
                accessTokenInfo.Id,
                ownerSeidId,
                accessTokenInfo.UtcTimeStamp.Ticks,
                accessTokenInfo.ExpirationUtcTimeStamp.Ticks,
                accessTokenInfo.LastUseUtcTimeStamp.Ticks,
                descriptionOffset,
                mStorageFiles.GetAccessTokensFile(orgId));
        }

        void IAccessTokenStore.UpdateAccessTokenLastUseDate(
            uint orgId, Guid tokenId, DateTime lastUseDate)
        {
            RegisterWritingActivity(orgId);

            AccessTokenWriter.UpdateLastUseDate(
                tokenId, lastUseDate, mStorageFiles.GetAccessTokensFile(orgId));
        }

        bool IAccessTokenStore.DeleteAccessTokenForUser(uint orgId, SEID owner, Guid tokenId)
        {
            RegisterWritingActivity(orgId);

            int ownerSeidId;
            // When the owner has no seid id in the cache, the method returns false without reading
            // the tokens file; unlike SaveAccessToken, no seid is created here.
            if (!mSeidCache.TryRepositoriesGetSeidId(orgId, owner, out ownerSeidId))
                return false;

            IMemoryMappedStorageFile fileAndLock = mStorageFiles.GetAccessTokensFile(orgId);
            long offset = AccessTokenReader.FindAccessTokenOffset(
                new FindByAccessTokenIdAndOwner(tokenId, ownerSeidId), fileAndLock);

            // A negative offset means no record matched both the token id and the owner's seid id.
            if (offset < 0)
                return false;

            AccessTokenWriter.Delete(offset, mStorageFiles.GetAccessTokensFile(orgId));
            return true;
        }

        bool IAccessTokenStore.DeleteAccessToken(uint orgId, Guid tokenId)
        {
            RegisterWritingActivity(orgId);

            IMemoryMappedStorageFile fileAndLock = mStorageFiles.GetAccessTokensFile(orgId);
            long offset = AccessTokenReader.FindAccessTokenOffset(
                new FindByAccessTokenId(tokenId), fileAndLock);

            if (offset < 0)
                return false;

            AccessTokenWriter.Delete(offset, mStorageFiles.GetAccessTokensFile(orgId));
            return true;
        }

        /// <summary>
        /// The writing-activity reporter is optional; when it is null, writes proceed without
        /// reporting.
        /// </summary>
        private void RegisterWritingActivity(uint orgId)
        {
            if (mRegisterWritingActivity == null)
                return;
            mRegisterWritingActivity.ForRepositories(orgId);
        }

        readonly StorageFiles mStorageFiles;
        readonly RegisterWritingActivity mRegisterWritingActivity;
        readonly SeidCache mSeidCache;
        readonly SeidStore mSeidStore;
    }
}
