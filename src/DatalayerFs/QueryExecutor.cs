/*
 * Recognizes a fixed set of SQL-style UPDATE statements with regular expressions and carries each
 * one out directly against the repository's storage files, without a database.
 * ExecuteRepositoryQuery trims the text and tries each pattern in turn. The first pattern that
 * matches sends its captured groups to a handler. The handler parses the groups and calls a writer
 * for the revisions, branches, changesets or seid file. After the write, handlers discard the
 * caches the change affects: the tree cache for revision, branch and changeset data, and the ACL
 * id cache for object id and guid changes. Seid changes discard the seid, activator and permission
 * caches and refresh the repository's security-modified time. Any other text raises
 * NotSupportedException.
 */
using System;
using System.Collections.Immutable;
using System.Text.RegularExpressions;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using SecurityManager;
using SecurityManager.CheckPerm;

namespace DatalayerFs
{
    internal static class QueryExecutor
    {
        /// <summary>
        /// Each pattern is anchored with ^ and $, so the whole trimmed query must match, including
        /// the exact single spaces written here; TryMatchQuery applies it case-insensitively. Ids
        /// accept only unsigned digit runs, and a run too long for int makes int.Parse throw
        /// OverflowException.
        /// </summary>
        const string UPDATE_REVISION_CHANGESET_QUERY =
            @"^UPDATE revision SET fidchangeset=(?<new_cset>[0-9]+) where fidchangeset=(?<old_cset>[0-9]+)$";
        const string UPDATE_BRANCH_CHANGESET_QUERY =
            @"^UPDATE branch SET ichangesetid=(?<new_cset>[0-9]+) where ichangesetid=(?<old_cset>[0-9]+)$";
        const string UPDATE_CHANGESET_CHANGESETID_QUERY =
            @"^UPDATE changeset SET ichangesetid=(?<new_cset>[0-9]+) where ichangesetid=(?<old_cset>[0-9]+)$";

        /// <summary>
        /// These names must equal the group names inside the patterns. An unknown name gives an
        /// unsuccessful group with an empty Value, which int.Parse rejects with FormatException.
        /// </summary>
        const string NEW_CSET_GROUP_NAME = "new_cset";
        const string OLD_CSET_GROUP_NAME = "old_cset";

        const string UPDATE_CHANGESET_PARENT_QUERY =
            @"^UPDATE changeset SET iparentid=(?<new_parentid>[0-9]+) where iparentid=(?<old_parentid>[0-9]+)$";

        const string NEW_PARENT_GROUP_NAME = "new_parentid";
        const string OLD_PARENT_GROUP_NAME = "old_parentid";

        /// <summary>
        /// Unlike the changeset ids, the new object id may carry a leading minus, as in "UPDATE
        /// changeset SET iobjid=-5 where ichangesetid=12".
        /// </summary>
        const string UPDATE_CHANGESET_OBJID_BY_CSETID_QUERY =
            @"^UPDATE changeset SET iobjid=(?<new_objid>-?[0-9]+) where ichangesetid=(?<old_cset>[0-9]+)$";

        const string NEW_OBJID_GROUP_NAME = "new_objid";

        /// <summary>
        /// Both guid halves are signed 64-bit values and may be negative; the object id that
        /// selects the row may not.
        /// </summary>
        const string UPDATE_CHANGESET_GUID_BY_CSET_OBJID_QUERY =
            @"^UPDATE object SET iguidhigh=(?<new_guidhigh>-?[0-9]+), iguidlow=(?<new_guidlow>-?[0-9]+) WHERE iobjid=(?<old_objid>[0-9]+)$";

        const string NEW_GUIDHIGH_GROUP_NAME = "new_guidhigh";
        const string NEW_GUIDLOW_GROUP_NAME = "new_guidlow";
        const string OLD_OBJID_GROUP_NAME = "old_objid";

        /// <summary>
        /// The all-rows form has spaces around '=' while the single-row form has none, and each
        /// must be written exactly that way. Quoted values exclude single quotes but may be empty.
        /// </summary>
        const string UPDATE_ALL_SEID_DATA_QUERY =
            @"^update seid set scode = '(?<new_seid>[^']*)'$";
        const string UPDATE_SINGLE_SEID_DATA_QUERY =
            @"^update seid set scode='(?<new_seid>[^']*)' where scode='(?<old_seid>[^']*)'$";
        const string UPDATE_SINGLE_SEID_ACTIVATION_QUERY =
            @"^update seid set sactive='(?<new_active>T|F)' where scode='(?<old_seid>[^']*)'$";
        const string NEW_SEID_DATA_GROUP_NAME = "new_seid";
        const string OLD_SEID_DATA_GROUP_NAME = "old_seid";
        const string SEID_ACTIVATION_STATUS_GROUP_NAME = "new_active";

        /// <summary>
        /// Revision types are parsed as short, so values above 32767 make the handler throw even
        /// though the pattern accepts them.
        /// </summary>
        const string UPDATE_REVISION_TYPE_QUERY =
            @"^update revision set itype=(?<new_revtype>[0-9]+) where itype=(?<old_revtype>[0-9]+)$";

        const string NEW_REVISION_TYPE_GROUP_NAME = "new_revtype";
        const string OLD_REVISION_TYPE_GROUP_NAME = "old_revtype";

        /// <summary>
        /// The tables and columns in the patterns differ, and every pattern is anchored, so at most
        /// one pattern can match any query. The order of the checks therefore decides only how many
        /// regexes run before a match is found. A null query throws at Trim before any pattern is
        /// tried.
        /// </summary>
        internal static void ExecuteRepositoryQuery(
            uint orgId,
            RepId repId,
            string query,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache,
            TreeCache treeCache,
            AclIdCache aclIdCache)
        {
            // Trimming lets surrounding whitespace pass the anchors. Whitespace inside the query
            // is not normalized.
            query = query.Trim();

            if (TryMatchQuery(query, UPDATE_REVISION_CHANGESET_QUERY, out GroupCollection queryParams))
            {
                UpdateRevisionChangeset(orgId, repId, queryParams, storageFiles, treeCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_BRANCH_CHANGESET_QUERY, out queryParams))
            {
                UpdateBranchChangeset(orgId, repId, queryParams, storageFiles, treeCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_CHANGESET_CHANGESETID_QUERY, out queryParams))
            {
                UpdateChangesetChangesetId(orgId, repId, queryParams, storageFiles, treeCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_CHANGESET_PARENT_QUERY, out queryParams))
            {
                UpdateChangesetParent(orgId, repId, queryParams, storageFiles);
                return;
            }

            if (TryMatchQuery(query, UPDATE_REVISION_TYPE_QUERY, out queryParams))
            {
                UpdateRevisionType(orgId, repId, queryParams, storageFiles, treeCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_CHANGESET_OBJID_BY_CSETID_QUERY,
                    out queryParams))
            {
                UpdateChangesetObjectId(
                    orgId, repId, queryParams, storageFiles, treeCache, aclIdCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_CHANGESET_GUID_BY_CSET_OBJID_QUERY,
                    out queryParams))
            {
                UpdateChangesetGuid(orgId, repId, queryParams, storageFiles, treeCache, aclIdCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_ALL_SEID_DATA_QUERY,
                out queryParams))
            {
                UpdateAllSeidData(
                    orgId, repId, queryParams, storageFiles, seidActivator, seidCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_SINGLE_SEID_DATA_QUERY,
                out queryParams))
            {
                UpdateSingleSeidData(
                    orgId, repId, queryParams, storageFiles, seidActivator, seidCache);
                return;
            }

            if (TryMatchQuery(query, UPDATE_SINGLE_SEID_ACTIVATION_QUERY,
                              out queryParams))
            {
                UpdateSingleSeidActivation(
                    orgId, repId, queryParams, storageFiles, seidActivator, seidCache);
                return;
            }

            throw new NotSupportedException(
                "This backend does not support custom SQL queries");
        }

        /// <summary>
        /// Rewrites every revision found under the old changeset id so that it points to the new
        /// one. The tree cache is cleared afterwards, because cached trees built from the old
        /// revision data would no longer match the file.
        /// </summary>
        static void UpdateRevisionChangeset(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            RevisionWriter.UpdateChangeset(
                new FindByRevisionChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_CSET_GROUP_NAME].Value),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            // The cache is cleared only when this call returns one for the repository. Otherwise
            // there is nothing loaded that could be stale.
            if (treeCache.TryGetRepositoryTreeCacheToUpdate(
                orgId, repId, out RepositoryTreeCache repTreeCache))
                repTreeCache.Clear();
        }

        /// <summary>
        /// Moves branch heads from the old changeset id to the new one, then drops the repository's
        /// tree cache in the same way as for revisions.
        /// </summary>
        static void UpdateBranchChangeset(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            BranchWriter.UpdateBranchHeads(
                new FindByBranchChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_CSET_GROUP_NAME].Value),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            if (treeCache.TryGetRepositoryTreeCacheToUpdate(
                orgId, repId, out RepositoryTreeCache repTreeCache))
                repTreeCache.Clear();
        }

        /// <summary>
        /// Renumbers changesets that match the old id in the changesets file, then drops the tree
        /// cache.
        /// </summary>
        static void UpdateChangesetChangesetId(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            ChangesetWriter.UpdateChangesetIds(
                new FindByChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_CSET_GROUP_NAME].Value),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (treeCache.TryGetRepositoryTreeCacheToUpdate(
                orgId, repId, out RepositoryTreeCache repTreeCache))
                repTreeCache.Clear();
        }

        /// <summary>
        /// Sets a new object id on the changesets matching the captured changeset id. Besides the
        /// tree cache, it also clears the repository's entries in the ACL id cache.
        /// </summary>
        static void UpdateChangesetObjectId(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache,
            AclIdCache aclIdCache)
        {
            ChangesetWriter.UpdateChangesetObjectIds(
                new FindByChangesetId(
                    int.Parse(queryParams[OLD_CSET_GROUP_NAME].Value)),
                int.Parse(queryParams[NEW_OBJID_GROUP_NAME].Value),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (treeCache.TryGetRepositoryTreeCacheToUpdate(
                orgId, repId, out RepositoryTreeCache repTreeCache))
                repTreeCache.Clear();

            aclIdCache.ClearRepositoryCache(orgId, repId);
        }

        static void UpdateChangesetGuid(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache,
            AclIdCache aclIdCache)
        {
            // Rebuilds the Guid from the two captured halves, high half first. The rows to change
            // are chosen by changeset object id rather than by changeset id.
            Guid guid = GUIDStorer.GuidFromLongs(
                long.Parse(queryParams[NEW_GUIDHIGH_GROUP_NAME].Value),
                long.Parse(queryParams[NEW_GUIDLOW_GROUP_NAME].Value));

            ChangesetWriter.UpdateChangesetGuids(
                new FindByChangesetObjectId(
                    int.Parse(queryParams[OLD_OBJID_GROUP_NAME].Value)),
                guid,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            if (treeCache.TryGetRepositoryTreeCacheToUpdate(
                orgId, repId, out RepositoryTreeCache repTreeCache))
                repTreeCache.Clear();

            aclIdCache.ClearRepositoryCache(orgId, repId);
        }

        /// <summary>
        /// Receives the raw old and new parent ids instead of a find condition, and clears no cache
        /// after the write.
        /// </summary>
        static void UpdateChangesetParent(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles)
        {
            ChangesetWriter.UpdateChangesetParents(
                int.Parse(queryParams[OLD_PARENT_GROUP_NAME].Value),
                int.Parse(queryParams[NEW_PARENT_GROUP_NAME].Value),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));
        }

        static void UpdateRevisionType(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            TreeCache treeCache)
        {
            // Every revision whose type equals the old value gets the new type. The tree cache is
            // then cleared.
            RevisionWriter.UpdateType(
                new FindByRevisionType(
                    short.Parse(queryParams[OLD_REVISION_TYPE_GROUP_NAME].Value)),
                short.Parse(queryParams[NEW_REVISION_TYPE_GROUP_NAME].Value),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            if (treeCache.TryGetRepositoryTreeCacheToUpdate(
                orgId, repId, out RepositoryTreeCache repTreeCache))
                repTreeCache.Clear();
        }

        static void UpdateAllSeidData(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache)
        {
            // Writes the same seid value into every row of the repository's seid file.
            SeidWriter.UpdateAllSeidsForTesting(
                queryParams[NEW_SEID_DATA_GROUP_NAME].Value,
                storageFiles.GetRepositorySeidFile(orgId, repId));

            // Four invalidations follow each seid write: the seid cache and permission cache for
            // this repository, the activator for the whole organization, and the repository's
            // security-modified time.
            seidCache.ClearRepositoryCache(orgId, repId);
            seidActivator.Clear(orgId);
            PermissionCache.Get(orgId).ClearRepository(repId);
            UpdateLastTreesSecurityModifiedTime(orgId, repId, storageFiles);
        }

        /// <summary>
        /// Replaces only the rows whose seid equals the captured old value, then runs the same four
        /// invalidations.
        /// </summary>
        static void UpdateSingleSeidData(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache)
        {
            SeidWriter.UpdateSingleDataForTesting(
                queryParams[OLD_SEID_DATA_GROUP_NAME].Value,
                queryParams[NEW_SEID_DATA_GROUP_NAME].Value,
                storageFiles.GetRepositorySeidFile(orgId, repId));

            seidCache.ClearRepositoryCache(orgId, repId);
            seidActivator.Clear(orgId);
            PermissionCache.Get(orgId).ClearRepository(repId);
            UpdateLastTreesSecurityModifiedTime(orgId, repId, storageFiles);
        }

        static void UpdateSingleSeidActivation(
            uint orgId,
            RepId repId,
            GroupCollection queryParams,
            StorageFiles storageFiles,
            SeidActivator seidActivator,
            SeidCache seidCache)
        {
            // Finds the file offset of the row holding the old seid. An offset of -1 means no row
            // matched, so the method returns without writing and without touching any cache.
            long offset = SeidReader.ReadOffset(
                new FindBySeidData(
                    queryParams[OLD_SEID_DATA_GROUP_NAME].Value, false),
                out SeidRow _,
                storageFiles.GetRepositorySeidFile(orgId, repId));
            if (offset == -1)
                return;

            // The activation flag is true only when the captured value is exactly "T". The flag is
            // written at the offset just found.
            SeidWriter.UpdateActivationStatus(
                queryParams[SEID_ACTIVATION_STATUS_GROUP_NAME].Value == "T",
                offset,
                storageFiles.GetRepositorySeidFile(orgId, repId));

            seidCache.ClearRepositoryCache(orgId, repId);
            seidActivator.Clear(orgId);
            PermissionCache.Get(orgId).ClearRepository(repId);
            UpdateLastTreesSecurityModifiedTime(orgId, repId, storageFiles);
        }

        /// <summary>
        /// Reads the repository row only to get its type, then records the current full timestamp
        /// as the time the repository's tree security last changed.
        /// </summary>
        static void UpdateLastTreesSecurityModifiedTime(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles)
        {
            RepositoryRow rep = RepositoryQuery.GetRepositoryByRepId(
                orgId, repId, storageFiles);

            LastTreesSecurityModifiedTime.UpdateForRepository(
                orgId,
                repId,
                SystemDateTime.GetFullTimestamp(),
                (RepositoryType)rep.Type);
        }

        /// <summary>
        /// Builds a new case-insensitive Regex on each call. When the match fails it returns false
        /// and sets queryParams to null, so callers must read the groups only after a true result.
        /// </summary>
        static bool TryMatchQuery(
            string query, string queryPattern, out GroupCollection queryParams)
        {
            Regex regex = new(queryPattern, RegexOptions.IgnoreCase);

            Match match = regex.Match(query);

            if (!match.Success)
            {
                queryParams = null;
                return false;
            }

            queryParams = match.Groups;
            return true;
        }
    }
}
