/*
 * Answers repository lookups for one organization by scanning its repositories file with find
 * conditions that pair an id, guid, type or parent id with a state. The found rows are turned into
 * RepId values or RepositoryInfo objects. The static helpers take StorageFiles as an argument, and
 * the interface members pass the instance's files to those same helpers. Full names come from
 * walking parent rows of any state, and owners come from the SEID cache. A lookup that finds no
 * row gives null, RepId.Invalid, Guid.Empty or RepositoryType.Unknown, depending on the member.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs
{
    /// <summary>
    /// Reads the repository rows of an organization's repositories file. Available rows are the
    /// live catalog; Deleted rows are reached only through the Deleted members. A module's name is
    /// its full path from the top repository, parts joined by '/'.
    /// </summary>
    internal class RepositoryQuery : IRepositoryQuery
    {
        /// <summary>
        /// The instance members read through these shared sequences, files and caches; the static
        /// helpers take the storage files as an argument instead.
        /// </summary>
        internal RepositoryQuery(
            ISequences sequences,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RepositoryTypeCache repositoryTypeCache)
        {
            mSequences = sequences;
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mRepositoryTypeCache = repositoryTypeCache;
        }

        /// <summary>
        /// Scans the whole repositories file for Available rows, narrowed to one type when type has
        /// a value, and keeps only the ids.
        /// </summary>
        internal static List<RepId> GetRepIdList(
            uint orgId, RepositoryType? type, StorageFiles storageFiles)
        {
            return ToRepIds(ReadByState(
                orgId, type, RepositoryState.Available, storageFiles));
        }

        internal static List<RepId> GetDeletedRepIdList(
            uint orgId, RepositoryType? type, StorageFiles storageFiles)
        {
            return ToRepIds(ReadByState(
                orgId, type, RepositoryState.Deleted, storageFiles));
        }

        /// <summary>
        /// Only an Available row matches. When none does, callers get the row that
        /// RepositoryRow.IsEmpty reports as empty and treat it as not found.
        /// </summary>
        internal static RepositoryRow GetRepositoryByRepId(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return RepositoryReader.ReadFirst(
                new FindByRepositoryIdAndState(repId, RepositoryState.Available),
                storageFiles.GetRepositoriesFile(orgId));
        }

        internal static RepositoryRow GetDeletedRepositoryByRepId(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            return RepositoryReader.ReadFirst(
                new FindByRepositoryIdAndState(repId, RepositoryState.Deleted),
                storageFiles.GetRepositoriesFile(orgId));
        }

        /// <summary>
        /// Null when no available repository has the id.
        /// </summary>
        internal static string GetRepositoryNameByRepId(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            // The repository itself must be available, but the name walk below follows parents in
            // any state.
            RepositoryRow row = GetRepositoryByRepId(orgId, repId, storageFiles);

            if (RepositoryRow.IsEmpty(ref row))
                return null;

            return GetFullName(ref row,
                storageFiles.GetRepositoriesFile(orgId),
                storageFiles.GetRepositoryNamesFile(orgId));
        }

        /// <summary>
        /// Looks the row up in any state, so a deleted repository still reports its parent.
        /// RepId.Invalid means either no row or a top repository.
        /// </summary>
        internal static RepId GetParentRepositoryId(
            uint orgId, RepId repId, StorageFiles storageFiles)
        {
            RepositoryRow row = RepositoryReader.ReadFirst(
                new FindByRepositoryIdAndAnyState(repId.Id, repId.DeprecatedModuleId),
                storageFiles.GetRepositoriesFile(orgId));

            if (RepositoryRow.IsEmpty(ref row) || !RepositoryRow.HasParent(ref row))
                return RepId.Invalid;

            return new RepId(row.ParentId, row.ParentDeprecatedModuleId);
        }

        /// <summary>
        /// Walks the parents up to the top repository; a top repository is its own root.
        /// </summary>
        internal static RepositoryRow GetRootRepositoryForRepId(
            RepId repId, IMemoryMappedStorageFile repositoriesFile)
        {
            // The starting row may be in any state; if none is found, the empty row is returned as
            // it is.
            RepositoryRow row = RepositoryReader.ReadFirst(
                new FindByRepositoryIdAndAnyState(repId.Id, repId.DeprecatedModuleId),
                repositoriesFile);

            // Each pass climbs one level. For c under b under a, the row moves from c to b to a,
            // and a is returned. When a parent id points at no row, the last row found is returned
            // rather than an empty one.
            while (!RepositoryRow.IsEmpty(ref row) && RepositoryRow.HasParent(ref row))
            {
                RepositoryRow parent = RepositoryReader.ReadFirst(
                    new FindByRepositoryIdAndAnyState(row.ParentId, row.ParentDeprecatedModuleId),
                    repositoriesFile);

                if (RepositoryRow.IsEmpty(ref parent))
                    break;

                row = parent;
            }

            return row;
        }

        /// <summary>
        /// Every available repository below repId, at any depth; repId itself is not included.
        /// </summary>
        internal static List<RepId> GetAvailableRepIdsInsideRepId(
            RepId repId, IMemoryMappedStorageFile repositoriesFile)
        {
            return GetRepIdsInsideRepId(repId,
                new HashSet<byte> { (byte)RepositoryState.Available }, repositoriesFile);
        }

        /// <summary>
        /// Breadth-first walk: each pass reads, in one file scan, the children of every repository
        /// found in the previous pass whose state is in states.
        /// </summary>
        static List<RepId> GetRepIdsInsideRepId(
            RepId repId, HashSet<byte> states, IMemoryMappedStorageFile repositoriesFile)
        {
            List<RepId> result = new List<RepId>();
            // The frontier starts with repId alone, so the first scan finds its direct children.
            HashSet<RepId> frontier = new HashSet<RepId> { repId };

            while (frontier.Count > 0)
            {
                List<RepId> children = ToRepIds(RepositoryReader.Read(
                    new FindByRepositoryParentIdsAndStates(frontier, states),
                    repositoriesFile));

                // A fresh set on each pass means only newly found children are scanned next; the
                // loop ends when a pass finds none.
                frontier = new HashSet<RepId>();
                foreach (RepId child in children)
                {
                    // Skipping ids already collected, and repId itself, stops a cycle in the
                    // parent links from looping forever, because a repeated id never joins the
                    // next frontier. For a with children b and c, and c with child d, the passes
                    // find b and c, then d, then nothing, and the result holds b, c and d.
                    if (result.Contains(child) || child.Equals(repId))
                        continue;

                    result.Add(child);
                    frontier.Add(child);
                }
            }

            return result;
        }

        long IRepositoryQuery.GetNextRepositoriesObjectId()
        {
            return mSequences.GetNextRepositoriesObjectId();
        }

        /// <summary>
        /// Available rows, optionally of one type, each turned into a RepositoryInfo with its full
        /// name and owner.
        /// </summary>
        List<RepositoryInfo> IRepositoryQuery.GetAllRepositories(uint orgId, RepositoryType? type)
        {
            return BuildInfos(orgId,
                ReadByState(orgId, type, RepositoryState.Available, mStorageFiles));
        }

        /// <summary>
        /// Only ids that have an available row produce an entry; the others are left out rather
        /// than becoming null entries.
        /// </summary>
        List<RepositoryInfo> IRepositoryQuery.GetRepositoryInfoListByIds(
            uint orgId, HashSet<RepId> repIds)
        {
            return BuildInfos(orgId, RepositoryReader.Read(
                new FindByRepositoryIdsAndState(repIds, RepositoryState.Available),
                mStorageFiles.GetRepositoriesFile(orgId)));
        }

        /// <summary>
        /// Null when the id has no available row, because BuildInfo maps the empty row to null.
        /// </summary>
        RepositoryInfo IRepositoryQuery.GetRepositoryInfo(uint orgId, RepId repId)
        {
            return BuildInfo(orgId, GetRepositoryByRepId(orgId, repId, mStorageFiles));
        }

        /// <summary>
        /// The name lookup is limited to available repositories; an unknown name gives null.
        /// </summary>
        RepositoryInfo IRepositoryQuery.GetRepositoryInfoByName(uint orgId, string name)
        {
            return BuildInfo(orgId,
                GetRepositoryByName.ForAvailableRepository(orgId, name, mStorageFiles));
        }

        RepositoryInfo IRepositoryQuery.GetRepositoryInfoByOldName(uint orgId, string name)
        {
            RepositoryRow moved = GetRepositoryByName.ForMovedRepository(
                orgId, name, mStorageFiles);

            if (RepositoryRow.IsEmpty(ref moved))
                return null;

            // A Moved row keeps the former name; the repository itself is the available row with
            // the same id.
            return BuildInfo(orgId, GetRepositoryByRepId(
                orgId, new RepId(moved.Id, moved.DeprecatedModuleId), mStorageFiles));
        }

        RepositoryInfo IRepositoryQuery.GetRepositoryInfoByGuid(uint orgId, Guid guid)
        {
            return BuildInfo(orgId, RepositoryReader.ReadFirst(
                new FindByRepositoryGuidAndState(guid, RepositoryState.Available),
                mStorageFiles.GetRepositoriesFile(orgId)));
        }

        /// <summary>
        /// Returns Guid.Empty when the id has no available row.
        /// </summary>
        Guid IRepositoryQuery.GetRepositoryGuid(uint orgId, RepId repId)
        {
            RepositoryRow row = GetRepositoryByRepId(orgId, repId, mStorageFiles);

            if (RepositoryRow.IsEmpty(ref row))
                return Guid.Empty;

            return RepositoryRow.GetGuid(ref row);
        }

        List<RepId> IRepositoryQuery.GetRepIdList(uint orgId, RepositoryType? type)
        {
            return GetRepIdList(orgId, type, mStorageFiles);
        }

        /// <summary>
        /// Works like GetRepIdList but accepts several types at once; still only Available rows are
        /// returned.
        /// </summary>
        List<RepId> IRepositoryQuery.GetRepIdListByTypes(
            uint orgId, HashSet<RepositoryType> types)
        {
            return ToRepIds(RepositoryReader.Read(
                new FindByRepositoryTypesAndStates(
                    types, new RepositoryState[] { RepositoryState.Available }),
                mStorageFiles.GetRepositoriesFile(orgId)));
        }

        /// <summary>
        /// includeDeleted widens the state set used at every level of the walk, so the children of
        /// a deleted repository are also searched.
        /// </summary>
        List<RepId> IRepositoryQuery.GetRepositoryIdListInsideRepository(
            uint orgId, RepId repId, bool includeDeleted)
        {
            HashSet<byte> states = new HashSet<byte> { (byte)RepositoryState.Available };

            if (includeDeleted)
                states.Add((byte)RepositoryState.Deleted);

            return GetRepIdsInsideRepId(
                repId, states, mStorageFiles.GetRepositoriesFile(orgId));
        }

        bool IRepositoryQuery.RepositoryExistsByName(uint orgId, string name)
        {
            RepositoryRow row = GetRepositoryByName.ForAvailableRepository(
                orgId, name, mStorageFiles);

            return !RepositoryRow.IsEmpty(ref row);
        }

        bool IRepositoryQuery.RepositoryExistsByRepId(uint orgId, RepId repId)
        {
            RepositoryRow row = GetRepositoryByRepId(orgId, repId, mStorageFiles);

            return !RepositoryRow.IsEmpty(ref row);
        }

        RepId IRepositoryQuery.GetRepositoryId(uint orgId, string name)
        {
            RepositoryRow row = GetRepositoryByName.ForAvailableRepository(
                orgId, name, mStorageFiles);

            if (RepositoryRow.IsEmpty(ref row))
                return RepId.Invalid;

            return new RepId(row.Id, row.DeprecatedModuleId);
        }

        /// <summary>
        /// Answered from the per-organization type cache rather than by a file scan.
        /// </summary>
        RepositoryType IRepositoryQuery.GetRepositoryTypeByRepId(uint orgId, RepId repId)
        {
            return mRepositoryTypeCache.Get(orgId).Get(repId);
        }

        /// <summary>
        /// Reads the file directly for a Deleted row and returns Unknown when there is none.
        /// </summary>
        RepositoryType IRepositoryQuery.GetDeletedRepositoryTypeByRepId(uint orgId, RepId repId)
        {
            RepositoryRow row = GetDeletedRepositoryByRepId(orgId, repId, mStorageFiles);

            if (RepositoryRow.IsEmpty(ref row))
                return RepositoryType.Unknown;

            return (RepositoryType)row.Type;
        }

        RepositoryInfo IRepositoryQuery.GetDeletedRepositoryInfoById(uint orgId, RepId repId)
        {
            return BuildInfo(orgId, GetDeletedRepositoryByRepId(orgId, repId, mStorageFiles));
        }

        RepositoryInfo IRepositoryQuery.GetDeletedRepositoryInfoByGuid(uint orgId, Guid guid)
        {
            return BuildInfo(orgId, RepositoryReader.ReadFirst(
                new FindByRepositoryGuidAndState(guid, RepositoryState.Deleted),
                mStorageFiles.GetRepositoriesFile(orgId)));
        }

        /// <summary>
        /// Maps each given id that has a Deleted row to that row's timestamp, read as DateTime
        /// ticks; ids with no deleted row are absent. When several deleted rows share an id, the
        /// last one read wins.
        /// </summary>
        Dictionary<RepId, DateTime> IRepositoryQuery.GetDeletedRepositoryTimestamps(
            uint orgId, HashSet<RepId> repIds)
        {
            Dictionary<RepId, DateTime> result = new Dictionary<RepId, DateTime>();

            foreach (RepositoryRow row in RepositoryReader.Read(
                new FindByRepositoryIdsAndState(repIds, RepositoryState.Deleted),
                mStorageFiles.GetRepositoriesFile(orgId)))
            {
                result[new RepId(row.Id, row.DeprecatedModuleId)] = new DateTime(row.TimeStamp);
            }

            return result;
        }

        RepositoryInfo IRepositoryQuery.GetRootRepositoryInfoForRepId(uint orgId, RepId repId)
        {
            return BuildInfo(orgId, GetRootRepositoryForRepId(
                repId, mStorageFiles.GetRepositoriesFile(orgId)));
        }

        /// <summary>
        /// A null type means every type in the given state; otherwise the condition matches type
        /// and state together.
        /// </summary>
        static List<RepositoryRow> ReadByState(
            uint orgId, RepositoryType? type, RepositoryState state, StorageFiles storageFiles)
        {
            IFindCondition<RepositoryRow> condition = type.HasValue ?
                (IFindCondition<RepositoryRow>)new FindByRepositoryTypeAndState(type.Value, state) :
                new FindByRepositoryState(state);

            return RepositoryReader.Read(condition, storageFiles.GetRepositoriesFile(orgId));
        }

        /// <summary>
        /// Keeps each row's id pair, in the rows' order.
        /// </summary>
        static List<RepId> ToRepIds(List<RepositoryRow> rows)
        {
            return rows.Select(row => new RepId(row.Id, row.DeprecatedModuleId)).ToList();
        }

        /// <summary>
        /// Starts with the row's own name and prepends each ancestor's name with '/'. For c under b
        /// under a, name goes from c to b/c to a/b/c, and the walk stops at a, which has no parent.
        /// Parents are looked up in any state, so a deleted ancestor still adds its name. A parent
        /// id with no row stops the walk and leaves the partial path.
        /// </summary>
        static string GetFullName(
            ref RepositoryRow row,
            IMemoryMappedStorageFile repositoriesFile,
            LockedStorageFile namesFile)
        {
            string name = NameReader.ReadName(row.NameOffset, namesFile);

            RepositoryRow current = row;
            while (RepositoryRow.HasParent(ref current))
            {
                current = RepositoryReader.ReadFirst(
                    new FindByRepositoryIdAndAnyState(
                        current.ParentId, current.ParentDeprecatedModuleId),
                    repositoriesFile);

                if (RepositoryRow.IsEmpty(ref current))
                    break;

                name = NameReader.ReadName(current.NameOffset, namesFile) + "/" + name;
            }

            return name;
        }

        List<RepositoryInfo> BuildInfos(uint orgId, List<RepositoryRow> rows)
        {
            List<RepositoryInfo> result = new List<RepositoryInfo>(rows.Count);

            foreach (RepositoryRow row in rows)
                result.Add(BuildInfo(orgId, row));

            return result;
        }

        /// <summary>
        /// Null for an empty row, so every lookup in this class that misses returns null. The owner
        /// comes from the organization's repositories SEID cache by owner id. The name goes through
        /// GetFullName, which costs one file scan per ancestor of each row.
        /// </summary>
        RepositoryInfo BuildInfo(uint orgId, RepositoryRow row)
        {
            if (RepositoryRow.IsEmpty(ref row))
                return null;

            SEID owner;
            mSeidCache.GetRepositoriesCache(orgId).TryGetDirect(row.OwnerId, out owner);

            return new RepositoryInfo(
                new RepId(row.Id, row.DeprecatedModuleId),
                GetFullName(ref row,
                    mStorageFiles.GetRepositoriesFile(orgId),
                    mStorageFiles.GetRepositoryNamesFile(orgId)),
                null,
                RepositoryRow.GetGuid(ref row),
                (RepositoryType)row.Type,
                owner);
        }

        readonly ISequences mSequences;
        /// <summary>
        /// Supplies the organization's repositories and names files that every instance lookup
        /// reads.
        /// </summary>
        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        readonly RepositoryTypeCache mRepositoryTypeCache;
    }
}
