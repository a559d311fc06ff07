/*
 * Answers read-only queries over a repository's secured items. Each query loads rows from the
 * repository's secured-items file, either all of them or only those matching a find condition, and
 * projects them into info objects. The full listing also resolves tag text from a separate tags
 * file, because each row stores only a tag offset or -1, and turns the stored owner id into a SEID
 * through the shared SeidCache. Files are fetched again through StorageFiles on each call, and no
 * results are kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Data.Security;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs
{
    internal class SecuredItemQuery : ISecuredItemQuery
    {
        internal SecuredItemQuery(StorageFiles storageFiles, SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        /// <summary>
        /// Reads every row, then resolves all referenced tags in one batch before building the
        /// infos, so the tags file is read at most once per call.
        /// </summary>
        List<SecuredItemInfo> ISecuredItemQuery.GetAllSecuredItems(uint orgId, RepId repId)
        {
            List<SecuredItemRow> securedItems = SecuredItemReader.ReadAll(
                mStorageFiles.GetRepositorySecuredItemsFile(orgId, repId));

            // An empty file skips both the tag lookup and the building step.
            if (securedItems.Count == 0)
            {
                return new List<SecuredItemInfo>(0);
            }

            Dictionary<long, string> tagByOffset =
                GetTagsByOffset(orgId, repId, securedItems, mStorageFiles);

            return BuildSecuredItemInfoList(
                orgId, repId, securedItems, tagByOffset, mSeidCache);
        }

        /// <summary>
        /// Maps each item id to the ACL that applies on the given branch; the branch id is narrowed
        /// to int for the find condition.
        /// </summary>
        Dictionary<long, long> ISecuredItemQuery
            .GetSecuredItemAclIdByItemIdApplyingToBranch(
            uint orgId, RepId repId, long brId)
        {
            List<SecuredItemRow> securedItems = SecuredItemReader.Read(
                new FindBySecuredItemApplyingToBranch((int)brId),
                mStorageFiles.GetRepositorySecuredItemsFile(orgId, repId));

            if (securedItems.Count == 0)
            {
                return new Dictionary<long, long>(0);
            }

            Dictionary<long, long> aclsPerItemApplyingToBranch =
                new Dictionary<long, long>(securedItems.Count);

            // The first row seen for an item is kept unless a later row names exactly this branch,
            // which then replaces it. Example with brId 5: rows (item 7, branch -1, ACL 10) then
            // (item 7, branch 5, ACL 20) give 7 -> 20. The same rows in reverse order also give 7
            // -> 20, because the later branch -1 row does not match brId.
            foreach (SecuredItemRow securedItem in securedItems)
            {
                long itemId = securedItem.ItemId;

                if (!aclsPerItemApplyingToBranch.ContainsKey(itemId))
                {
                    aclsPerItemApplyingToBranch.Add(
                        itemId, securedItem.AclId);

                    continue;
                }

                if (securedItem.AffectedBranchId == brId)
                {
                    aclsPerItemApplyingToBranch[itemId] = securedItem.AclId;
                }
            }

            return aclsPerItemApplyingToBranch;
        }

        List<SecuredItemSecurityInfo> ISecuredItemQuery
            .GetAllSecuredItemSecurityInfos(uint orgId, RepId repId)
        {
            List<SecuredItemRow> securedItems =
                SecuredItemReader.ReadAll(
                    mStorageFiles.GetRepositorySecuredItemsFile(orgId, repId));

            if (securedItems.Count == 0)
            {
                return new List<SecuredItemSecurityInfo>(0);
            }

            List<SecuredItemSecurityInfo> securedItemSecurityInfoList =
                new List<SecuredItemSecurityInfo>(securedItems.Count);

            foreach (SecuredItemRow securedItem in securedItems)
            {
                securedItemSecurityInfoList.Add(
                    new SecuredItemSecurityInfo(
                        securedItem.Id,
                        securedItem.ItemId,
                        securedItem.AclId));
            }

            return securedItemSecurityInfoList;
        }

        List<SecuredItemSecurityInfo> ISecuredItemQuery
            .GetSecuredItemSecurityInfoByItemIds(
            uint orgId, RepId repId, List<long> itemIds)
        {
            // Returns before touching the file when no ids are asked for; ids are narrowed to int
            // and deduplicated by the hash set.
            if (itemIds.Count == 0)
            {
                return new List<SecuredItemSecurityInfo>(0);
            }

            List<SecuredItemRow> securedItems = SecuredItemReader.Read(
                new FindBySecuredItemItemIds(
                    itemIds.Select(id => (int)id).ToHashSet()),
                mStorageFiles.GetRepositorySecuredItemsFile(orgId, repId));

            if (securedItems.Count == 0)
            {
                return new List<SecuredItemSecurityInfo>(0);
            }

            List<SecuredItemSecurityInfo> securedItemSecurityInfoList =
                new List<SecuredItemSecurityInfo>(securedItems.Count);

            foreach (SecuredItemRow securedItem in securedItems)
            {
                securedItemSecurityInfoList.Add(
                    new SecuredItemSecurityInfo(
                        securedItem.Id,
                        securedItem.ItemId,
                        securedItem.AclId));
            }

            return securedItemSecurityInfoList;
        }

        /// <summary>
        /// Collects the offsets of rows that carry a tag (-1 means none) and reads their names from
        /// the tags file; with no tagged rows the tags file is not read at all.
        /// </summary>
        static Dictionary<long, string> GetTagsByOffset(
            uint orgId,
            RepId repId,
            List<SecuredItemRow> securedItems,
            StorageFiles storageFiles)
        {
            // Deferred query, so it is evaluated once by Any and again by the name reader.
            IEnumerable<long> tagOffsets = securedItems
                .Where(r => r.TagOffset != -1)
                .Select(r => (long)r.TagOffset);

            if (!tagOffsets.Any())
            {
                return new Dictionary<long, string>(0);
            }

            return NameReader.ReadNamesDictionary(
                tagOffsets,
                storageFiles.GetRepositorySecuredItemTagsFile(orgId, repId));
        }

        /// <summary>
        /// Row sentinels of -1 become a null branch or null tag. The tag indexer relies on
        /// GetTagsByOffset having returned an entry for every offset other than -1, and throws
        /// KeyNotFoundException otherwise. Timestamp holds ticks and is read back as a UTC
        /// DateTime.
        /// </summary>
        static List<SecuredItemInfo> BuildSecuredItemInfoList(
            uint orgId,
            RepId repId,
            List<SecuredItemRow> securedItems,
            Dictionary<long, string> tagByOffset,
            SeidCache seidCache)
        {
            List<SecuredItemInfo> securedItemInfoList = new List<SecuredItemInfo>(
                securedItems.Count);

            foreach (SecuredItemRow row in securedItems)
            {
                securedItemInfoList.Add(new SecuredItemInfo(
                    row.Id,
                    row.ItemId,
                    row.AffectedBranchId == -1 ? null : row.AffectedBranchId,
                    row.TagOffset == -1 ? null : tagByOffset[row.TagOffset],
                    row.AclId,
                    seidCache.GetRepositorySeid(orgId, repId, row.OwnerId),
                    new DateTime(row.Timestamp, DateTimeKind.Utc)));
            }

            return securedItemInfoList;
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
    }
}
