/*
 * Answers access-token lookups for one organization by reading token rows from that organization's
 * storage file and turning them into AccessTokenInfo objects. SeidCache maps each user to the
 * numeric owner id stored in the rows, and maps it back again. A user the cache doesn't know gives
 * an empty list or null, and no file is read. Descriptions are stored in a separate file and
 * fetched by offset: in one batch for lists, or as a single read for one token. Row timestamps are
 * read as UTC ticks.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Data;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs
{
    internal sealed class AccessTokenQuery : IAccessTokenQuery
    {
        internal AccessTokenQuery(StorageFiles storageFiles, SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        List<AccessTokenInfo> IAccessTokenQuery.GetAccessTokensForUser(
            uint orgId, SEID user)
        {
            // An unknown user cannot own any stored token, so an empty list is returned without
            // reading the file.
            if (!mSeidCache.TryRepositoriesGetSeidId(orgId, user, out int userSeidId))
            {
                return new List<AccessTokenInfo>();
            }

            List<AccessTokenRow> accessTokens = AccessTokenReader.Read(
                new FindByAccessTokenOwner(userSeidId),
                mStorageFiles.GetAccessTokensFile(orgId));

            return BuildAccessTokenInfoList(orgId,
                accessTokens, mStorageFiles, mSeidCache);
        }

        List<AccessTokenInfo> IAccessTokenQuery.GetAllAccessTokens(uint orgId)
        {
            // A null condition makes the reader return every row in the file, for all owners.
            List<AccessTokenRow> accessTokens = AccessTokenReader.Read(
                null,
                mStorageFiles.GetAccessTokensFile(orgId));

            return BuildAccessTokenInfoList(orgId,
                accessTokens, mStorageFiles, mSeidCache);
        }

        AccessTokenInfo IAccessTokenQuery.GetAccessToken(
            uint orgId, SEID user, System.Guid tokenId)
        {
            // An unknown user gives null, the same result as a token that doesn't exist.
            if (!mSeidCache.TryRepositoriesGetSeidId(orgId, user, out int userSeidId))
            {
                return null;
            }

            // Matching on both the id and the owner means a token id that belongs to another user
            // is not returned.
            AccessTokenRow accessToken =
                AccessTokenReader.ReadFirst(
                    new FindByAccessTokenIdAndOwner(tokenId, userSeidId),
                    mStorageFiles.GetAccessTokensFile(orgId));

            // When nothing matches, ReadFirst's row is empty and BuildAccessTokenInfo turns it
            // into null.
            return BuildAccessTokenInfo(orgId, accessToken,
                mStorageFiles, mSeidCache);
        }

        static List<AccessTokenInfo> BuildAccessTokenInfoList(
            uint orgId,
            List<AccessTokenRow> accessTokens,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<AccessTokenInfo> result = new List<AccessTokenInfo>(accessTokens.Count);

            // The loop pairs descriptions[i] with accessTokens[i], so this list must have the same
            // count and order as the rows.
            List<string> descriptions = GetAccessTokensDescriptions(
                accessTokens,
                storageFiles.GetAccessTokensDescriptionsFile(orgId));

            for (int i = 0; i < accessTokens.Count; i++)
            {
                AccessTokenRow accessTokenRow = accessTokens[i];
                string description = descriptions[i];

                System.Guid id = AccessTokenRow.GetId(ref accessTokenRow);
                // Converts the stored numeric owner id back into a SEID through the same cache
                // used for the lookup.
                SEID owner = seidCache.GetRepositoriesSeid(orgId, accessTokenRow.OwnerId);

                result.Add(new AccessTokenInfo
                {
                    Id = id,
                    Description = description,
                    Owner = owner,
                    UtcTimeStamp = new System.DateTime(accessTokenRow.Timestamp, System.DateTimeKind.Utc),
                    ExpirationUtcTimeStamp = new System.DateTime(accessTokenRow.ExpirationTimestamp, System.DateTimeKind.Utc),
                    LastUseUtcTimeStamp = new System.DateTime(accessTokenRow.LastUseTimestamp, System.DateTimeKind.Utc),
                });
            }

            return result;
        }

        static AccessTokenInfo BuildAccessTokenInfo(
            uint orgId,
            AccessTokenRow accessToken,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // An empty row means the lookup found nothing, so null is returned instead of an info
            // with default fields.
            if (AccessTokenRow.IsEmpty(ref accessToken))
                return null;

            string description = NameReader.ReadName(
                accessToken.DescriptionOffset,
                storageFiles.GetAccessTokensDescriptionsFile(orgId));

            return new AccessTokenInfo
            {
                Id = AccessTokenRow.GetId(ref accessToken),
                Description = description,
                Owner = seidCache.GetRepositoriesSeid(orgId, accessToken.OwnerId),
                UtcTimeStamp = new System.DateTime(accessToken.Timestamp, System.DateTimeKind.Utc),
                ExpirationUtcTimeStamp = new System.DateTime(accessToken.ExpirationTimestamp, System.DateTimeKind.Utc),
                LastUseUtcTimeStamp = new System.DateTime(accessToken.LastUseTimestamp, System.DateTimeKind.Utc),
            };
        }

        static List<string> GetAccessTokensDescriptions(
            List<AccessTokenRow> accessTokens, LockedStorageFile descriptionsFile)
        {
            // Offsets are collected in row order so that ReadNamesList can fetch all descriptions
            // in one pass.
            List<long> descriptionOffsets = new List<long>(accessTokens.Count);

            foreach (AccessTokenRow accessToken in accessTokens)
            {
                descriptionOffsets.Add(accessToken.DescriptionOffset);
            }
            return NameReader.ReadNamesList(descriptionOffsets, descriptionsFile);
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
    }
}
