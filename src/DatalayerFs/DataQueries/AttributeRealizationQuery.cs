/*
 * Answers queries about attribute realizations, the rows that attach an attribute and a value to a
 * repository object, by reading them from per-repository storage files obtained through
 * StorageFiles. Rows hold only offsets, so values and attribute names are read afterwards through
 * NameReader, and owners are resolved through SeidCache. Each public query picks rows with a find
 * condition, then hands them to a shared builder that turns them into AttributeRealizationInfo or
 * ReplicatedAttributeRealization objects. Several queries drop rows of the internal hidden-branch
 * attribute before using them. Batch builders read all values in one call and rely on the returned
 * list lining up index by index with the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;

using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.DataQueries
{
    internal static class AttributeRealizationQuery
    {
        /// <summary>
        /// Looks up one realization by its own id; BuildSingleAttributeRealizationInfo returns null
        /// when no row matches or its attribute row cannot be found.
        /// </summary>
        internal static AttributeRealizationInfo GetAttributeRealization(
            uint orgId,
            RepId repId,
            int attrRealId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            AttributeRealizationRow attrReal = AttributeRealizationReader.ReadFirst(
                new FindByAttributeRealizationId(attrRealId),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildSingleAttributeRealizationInfo(orgId, repId, ref attrReal, storageFiles, seidCache);
        }

        /// <summary>
        /// Returns the realization of one attribute on one object, or null when there is none, with
        /// the same null rules as GetAttributeRealization.
        /// </summary>
        internal static AttributeRealizationInfo FindAttributeRealizationForObject(
            uint orgId,
            RepId repId,
            int attrId,
            int objectId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            AttributeRealizationRow attrReal = AttributeRealizationReader.ReadFirst(
                new FindByAttributeRealizationAttributeAndObject(attrId, objectId),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildSingleAttributeRealizationInfo(orgId, repId, ref attrReal, storageFiles, seidCache);
        }

        /// <summary>
        /// Reads only the value text, with no attribute-name or owner lookup; null means the object
        /// has no realization of that attribute.
        /// </summary>
        internal static string FindAttributeRealizationValueForObject(
            uint orgId,
            RepId repId,
            int attrId,
            int objectId,
            StorageFiles storageFiles)
        {
            AttributeRealizationRow attrReal = AttributeRealizationReader.ReadFirst(
                new FindByAttributeRealizationAttributeAndObject(attrId, objectId),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            // An empty row is how ReadFirst reports no match, so it must be checked before its
            // ValueOffset is used.
            if (AttributeRealizationRow.IsEmpty(ref attrReal))
                return null;

            return NameReader.ReadName(
                attrReal.ValueOffset,
                storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));
        }

        /// <summary>
        /// Returns every realization on any of the given objects, in row order; one object can
        /// contribute several entries, one per attribute.
        /// </summary>
        internal static List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            List<long> objectIds,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationSourceIds(objectIds),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildAttributeRealizationInfoList(orgId, repId, attrReals, storageFiles, seidCache);
        }

        /// <summary>
        /// Unlike the overload without a name, the result lines up with objectIds: entry i belongs
        /// to objectIds[i] and is null where that object lacks the attribute.
        /// </summary>
        internal static List<AttributeRealizationInfo> FindAttributeRealizationForObjects(
            uint orgId,
            RepId repId,
            String attrName,
            List<long> objectIds,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            AttributeRow attr = AttributeQuery.FindAttributeByName(orgId, repId, attrName, storageFiles);

            // An unknown attribute name still yields one null per requested object, so callers can
            // index the result by position.
            if (AttributeRow.IsEmpty(ref attr))
                return Enumerable.Repeat<AttributeRealizationInfo>(null, objectIds.Count).ToList();

            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationAttrIdAndSourceIds(attr.Id, objectIds),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            List<AttributeRealizationInfo> attrRealInfos = BuildAttributeRealizationInfoList(
                orgId, repId, attrReals, storageFiles, seidCache);

            return GetOrderedAttributeRealizationInfoList(attrRealInfos, objectIds);
        }

        /// <summary>
        /// Returns the distinct values stored for an attribute, in the order their rows are read;
        /// an unknown name gives an empty list.
        /// </summary>
        internal static List<string> GetValuesForAttribute(
            uint orgId,
            RepId repId,
            String attrName,
            StorageFiles storageFiles)
        {
            AttributeRow attr = AttributeQuery.FindAttributeByName(orgId, repId, attrName, storageFiles);

            if (AttributeRow.IsEmpty(ref attr))
                return new List<string>();

            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationAttrId(attr.Id),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            List<long> valueOffsetList = new List<long>(attrReals.Count);

            // Rows are deduplicated by value offset rather than by text, so each stored value is
            // read once even when many objects share it.
            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                if (!valueOffsetList.Contains(attrReal.ValueOffset))
                    valueOffsetList.Add(attrReal.ValueOffset);
            }

            return NameReader.ReadNamesList(
                valueOffsetList,
                storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));
        }

        /// <summary>
        /// The attribute id is narrowed to int because the row filter works on int ids; the set
        /// holds each object carrying the attribute once.
        /// </summary>
        internal static HashSet<int> GetSourceObjectIdsForAttribute(
            uint orgId,
            RepId repId,
            long attributeId,
            StorageFiles storageFiles)
        {
            List<AttributeRealizationRow> values = AttributeRealizationReader.Read(
                new FindByAttributeRealizationAttrId((int)attributeId),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
            return values.Select(e => e.SourceObject).ToHashSet();
        }

        /// <summary>
        /// Same as GetSourceObjectIdsForAttribute but limited to objects already in the given set,
        /// so the result is always a subset of it.
        /// </summary>
        internal static HashSet<int> GetSourceObjectIdsInHashSetForAttribute(uint orgId, RepId repId, long attributeId, HashSet<int> list, StorageFiles storageFiles)
        {
            List<AttributeRealizationRow> values = AttributeRealizationReader.Read(
                new FindByAttributeRealizationAttrIdAndSourceIds((int)attributeId, list),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
            return values.Select(e => e.SourceObject).ToHashSet();
        }

        internal static List<AttributeRealizationInfo> FindAttributeRealizations(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // The generic condition tree is turned into a row filter; each leaf predicate is
            // translated by AttributeRealizationFindConditionBuilder against this repository's
            // files.
            IFindCondition<AttributeRealizationRow> condition =
                GenericConditionBuilder<AttributeRealizationRow>.BuildFindCondition(
                    genericCondition,
                    predicate => AttributeRealizationFindConditionBuilder.BuildFromPredicate(
                        orgId,
                        repId,
                        predicate,
                        storageFiles));

            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                condition,
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
            // Hidden-branch rows are removed before paging, so offset and limit count only rows
            // the caller may see.
            FilterInternalAttributeRealizationRows(orgId, repId, attrReals, storageFiles);

            // Zero limit with zero offset means no paging; a zero limit with a nonzero offset
            // skips rows and keeps the rest, e.g. offset 10 and limit 0 over 25 rows keeps rows 10
            // to 24.
            if (paginationLimit != 0 || paginationOffset != 0)
            {
                IEnumerable<AttributeRealizationRow> paginatedAttrReals = attrReals;

                paginatedAttrReals = paginatedAttrReals.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                    paginatedAttrReals = paginatedAttrReals.Take((int)paginationLimit);

                attrReals = paginatedAttrReals.ToList();
            }

            // Building the infos drops rows whose attribute name is missing, and filling sources
            // drops rows whose object is not found, so a page can end up with fewer than
            // paginationLimit entries.
            List<AttributeRealizationInfo> attrRealInfos = BuildAttributeRealizationInfoList(
                orgId, repId, attrReals, storageFiles, seidCache);

            FillAttributeRealizationSourcesInfo(
                orgId, repId, attrRealInfos, storageFiles, seidCache, blobIndexCache);

            return attrRealInfos;
        }

        /// <summary>
        /// Reads every realization in the repository for replication and passes the built list to
        /// IncompleteReplicatedAttributeRealizationFilter, which receives the list itself, before
        /// returning it.
        /// </summary>
        internal static List<ReplicatedAttributeRealization> GetAllReplicatedAttributeRealizations(
            uint orgId,
            RepId repId,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            RevisionIndexCache revisionIndexCache)
        {
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.ReadAll(
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            List<ReplicatedAttributeRealization> repAttrReals = BuildReplicatedAttributeRealizationsList(
                orgId, repId, attrReals, cancelableProcess, storageFiles, seidCache);

            IncompleteReplicatedAttributeRealizationFilter.FilterIncomplete(
                orgId, repId, repAttrReals, storageFiles, revisionIndexCache);

            return repAttrReals;
        }

        /// <summary>
        /// Replication data for the given objects only; unlike
        /// GetAllReplicatedAttributeRealizations it does not run the incomplete-realization filter.
        /// </summary>
        internal static List<ReplicatedAttributeRealization> GetReplicatedAttributeRealizations(
            uint orgId,
            RepId repId,
            List<long> objIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationSourceIds(objIds),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));

            return BuildReplicatedAttributeRealizationsList(
                orgId, repId, attrReals, cancelableProcess, storageFiles, seidCache);
        }

        /// <summary>
        /// Collects the objects carrying any attribute whose id satisfies the predicate, ignoring
        /// the hidden-branch attribute.
        /// </summary>
        internal static HashSet<int> FindObjectIdsWithAttribute(
            uint orgId,
            RepId repId,
            Func<int, bool> attIdCondition,
            StorageFiles storageFiles)
        {
            List<AttributeRealizationRow> attrReals = AttributeRealizationReader.Read(
                new FindByAttributeRealizationAttrIdCondition(attIdCondition),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
            FilterInternalAttributeRealizationRows(orgId, repId, attrReals, storageFiles);

            HashSet<int> objectIds = new HashSet<int>();

            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                objectIds.Add(attrReal.SourceObject);
            }

            return objectIds;
        }

        /// <summary>
        /// Collects objects whose attribute value text satisfies the predicate; hidden-branch
        /// realizations are left out.
        /// </summary>
        internal static HashSet<int> FindObjectIdsWithAttributeValue(
            uint orgId,
            RepId repId,
            Func<String, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            List<AttributeRealizationRow> attrReals = FindAttributeRealizationsForValue(orgId, repId, attValueCondition, storageFiles);
            FilterInternalAttributeRealizationRows(orgId, repId, attrReals, storageFiles);

            HashSet<int> objectIds = new HashSet<int>();

            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                objectIds.Add(attrReal.SourceObject);
            }

            return objectIds;
        }

        /// <summary>
        /// Returns the ids of attributes that have at least one value satisfying the predicate;
        /// hidden-branch rows are not filtered here, so that attribute can appear in the result.
        /// </summary>
        internal static HashSet<int> FindAttributeIdsWithAttributeValue(
            uint orgId,
            RepId repId,
            Func<String, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            List<AttributeRealizationRow> attrReals = FindAttributeRealizationsForValue(orgId, repId, attValueCondition, storageFiles);

            HashSet<int> attrIds = new HashSet<int>();

            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                attrIds.Add(attrReal.AttributeId);
            }

            return attrIds;
        }

        /// <summary>
        /// Completes each info's source object with comment, owner and timestamp taken from
        /// LinkedObjectsInfo, and removes infos whose source object it does not know.
        /// </summary>
        static void FillAttributeRealizationSourcesInfo(
            uint orgId,
            RepId repId,
            List<AttributeRealizationInfo> attrReals,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // A set is used so an object carrying several attributes is requested once from
            // LinkedObjectsInfo.
            HashSet<int> objectIds = new HashSet<int>();

            foreach (AttributeRealizationInfo attrReal in attrReals)
            {
                objectIds.Add((int)attrReal.SourceObject.Id);
            }

            LinkedObjectsInfo linkedObjectsInfo = LinkedObjectsInfo.BuildForAttributeRealizations(
                orgId, repId, objectIds, storageFiles, seidCache, blobIndexCache);

            // Walking backwards keeps RemoveAt from shifting entries not yet visited; going
            // forward would skip the entry after each removal.
            for (int i = attrReals.Count - 1; i >= 0; i--)
            {
                AttributeRealizationInfo attrReal = attrReals[i];

                int sourceObjectId = (int)attrReal.SourceObject.Id;

                if (!linkedObjectsInfo.Contains(sourceObjectId))
                {
                    attrReals.RemoveAt(i);
                    continue;
                }

                attrReal.SourceObject.Comment = linkedObjectsInfo.GetComment(sourceObjectId);
                attrReal.SourceObject.Owner = linkedObjectsInfo.GetOwner(sourceObjectId);
                attrReal.SourceObject.UtcTimeStamp = linkedObjectsInfo.GetTimestamp(sourceObjectId);
            }
        }

        /// <summary>
        /// Two passes: first the values file is scanned for offsets whose text passes the
        /// predicate, then rows pointing at any of those offsets are read.
        /// </summary>
        static List<AttributeRealizationRow> FindAttributeRealizationsForValue(
            uint orgId,
            RepId repId,
            Func<String, bool> attValueCondition,
            StorageFiles storageFiles)
        {
            HashSet<long> nameOffsets = NameReader.ReadOffsets(
                attValueCondition,
                storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            return AttributeRealizationReader.Read(
                new FindByAttributeRealizationValue(nameOffsets),
                storageFiles.GetRepositoryAttributeRealizationsFile(orgId, repId));
        }

        /// <summary>
        /// Turns one row into an info object; returns null when the row is empty or its attribute
        /// row is missing, so callers need no extra checks.
        /// </summary>
        static AttributeRealizationInfo BuildSingleAttributeRealizationInfo(
            uint orgId,
            RepId repId,
            ref AttributeRealizationRow attrReal,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            if (AttributeRealizationRow.IsEmpty(ref attrReal))
                return null;

            AttributeRow attr = AttributeReader.ReadFirst(
                new FindByAttributeId(attrReal.AttributeId),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            if (AttributeRow.IsEmpty(ref attr))
                return null;

            string attrName = NameReader.ReadName(
                attr.NameOffset,
                storageFiles.GetRepositoryAttributeNamesFile(orgId, repId));

            string value = NameReader.ReadName(
                attrReal.ValueOffset,
                storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            return CreateAttributeRealizationInfo(
                orgId,
                repId,
                ref attrReal,
                attrName,
                value,
                seidCache.GetRepositorySeid(orgId, repId, attrReal.OwnerId));
        }

        /// <summary>
        /// Builds infos for many rows with one values read and one attribute-name lookup instead of
        /// a read per row.
        /// </summary>
        static List<AttributeRealizationInfo> BuildAttributeRealizationInfoList(
            uint orgId,
            RepId repId,
            List<AttributeRealizationRow> attrReals,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // valueOffsets gets one entry per row, duplicates included, so valueNames[i] below
            // belongs to attrReals[i]; attrIds instead holds each attribute id once for the name
            // lookup.
            List<long> valueOffsets = new List<long>();
            List<int> attrIds = new List<int>();

            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                valueOffsets.Add(attrReal.ValueOffset);

                if (!attrIds.Contains(attrReal.AttributeId))
                    attrIds.Add(attrReal.AttributeId);
            }

            List<String> valueNames = NameReader.ReadNamesList(
                valueOffsets,
                storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            Dictionary<int, String> attrNames = AttributeQuery.GetAttributeNamesFromIds(
                orgId, repId, attrIds, storageFiles);

            List<AttributeRealizationInfo> attrRealInfos =
                new List<AttributeRealizationInfo>(attrReals.Count);

            for (int i = 0; i < attrReals.Count; ++i)
            {
                AttributeRealizationRow attrReal = attrReals[i];

                String attrName;

                // Rows whose attribute has no name are skipped, so the output can be shorter than
                // the input and its indices no longer match the rows.
                if (!attrNames.TryGetValue(attrReal.AttributeId, out attrName))
                    continue;

                attrRealInfos.Add(CreateAttributeRealizationInfo(
                    orgId,
                    repId,
                    ref attrReal,
                    attrName,
                    valueNames[i],
                    seidCache.GetRepositorySeid(orgId, repId, attrReal.OwnerId)));
            }

            return attrRealInfos;
        }

        /// <summary>
        /// Fills every info field from the row; Comment is always empty here and is not read from
        /// storage.
        /// </summary>
        static AttributeRealizationInfo CreateAttributeRealizationInfo(
            uint orgId,
            RepId repId,
            ref AttributeRealizationRow attrReal,
            String attrName,
            string value,
            SEID seid)
        {
            AttributeRealizationInfo attrRealInfo = new AttributeRealizationInfo();

            attrRealInfo.Id = attrReal.Id;
            attrRealInfo.RepId = repId;
            attrRealInfo.GUID = AttributeRealizationRow.GetGuid(ref attrReal);
            // The row timestamp is taken as DateTime ticks; the resulting DateTime has Kind
            // Unspecified although the property is named UtcTimeStamp.
            attrRealInfo.UtcTimeStamp = new DateTime(attrReal.Timestamp);
            attrRealInfo.Owner = seid;
            attrRealInfo.IdAttribute = attrReal.AttributeId;
            attrRealInfo.AttributeName = attrName;

            // The source object starts with only its id and repository;
            // FillAttributeRealizationSourcesInfo can fill its remaining fields later.
            attrRealInfo.SourceObject = new RepObjectInfo(attrReal.SourceObject);
            attrRealInfo.SourceObject.RepId = repId;

            attrRealInfo.Value = value;
            attrRealInfo.Comment = string.Empty;

            return attrRealInfo;
        }

        /// <summary>
        /// Reorders infos to follow sourceObjectIds, putting null where an object has none; e.g.
        /// ids [5, 7, 9] with infos for 9 and 5 gives [info5, null, info9].
        /// </summary>
        static List<AttributeRealizationInfo> GetOrderedAttributeRealizationInfoList(
            List<AttributeRealizationInfo> attrRealInfos,
            List<long> sourceObjectIds)
        {
            Dictionary<long, AttributeRealizationInfo> attrRealInfosPerSourceObject =
                new Dictionary<long, AttributeRealizationInfo>(attrRealInfos.Count);

            foreach (AttributeRealizationInfo attrRealInfo in attrRealInfos)
            {
                // Dictionary.Add throws on a repeated key, so the input may hold at most one info
                // per source object, which the attribute-and-sources filter upstream is meant to
                // provide.
                attrRealInfosPerSourceObject.Add(
                    attrRealInfo.SourceObject.Id,
                    attrRealInfo);
            }

            List<AttributeRealizationInfo> orderedAttrRealInfos =
                new List<AttributeRealizationInfo>(sourceObjectIds.Count);

            // A source id repeated in the request gets the same info object at each of its
            // positions.
            foreach (long sourceObjectId in sourceObjectIds)
            {
                AttributeRealizationInfo attrRealInfo;

                if (!attrRealInfosPerSourceObject.TryGetValue(sourceObjectId, out attrRealInfo))
                {
                    orderedAttrRealInfos.Add(null);
                    continue;
                }

                orderedAttrRealInfos.Add(attrRealInfo);
            }

            return orderedAttrRealInfos;
        }

        /// <summary>
        /// Converts rows to replication objects, checking for cancellation before the bulk value
        /// read and before each item.
        /// </summary>
        static List<ReplicatedAttributeRealization> BuildReplicatedAttributeRealizationsList(
            uint orgId,
            RepId repId,
            List<AttributeRealizationRow> attrReals,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // Cancelling before any work yields an empty list rather than null.
            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedAttributeRealization>();

            List<long> valueOffsets = new List<long>(attrReals.Count);

            foreach (AttributeRealizationRow attrReal in attrReals)
            {
                valueOffsets.Add(attrReal.ValueOffset);
            }

            // One offset per row, so values[i] pairs with attrReals[i] in the loop below.
            List<String> values = NameReader.ReadNamesList(
                valueOffsets,
                storageFiles.GetRepositoryAttributeRealizationValuesFile(orgId, repId));

            List<ReplicatedAttributeRealization> repAttrReals =
                new List<ReplicatedAttributeRealization>(attrReals.Count);

            for (int i = 0; i < attrReals.Count; i++)
            {
                // A cancel during the loop returns the items built so far; e.g. cancelling while
                // on the fourth of ten rows returns three entries.
                if (cancelableProcess.IsCanceled())
                    return repAttrReals;

                AttributeRealizationRow attrReal = attrReals[i];
                repAttrReals.Add(BuildReplicatedAttributeRealization(
                    repId,
                    ref attrReal,
                    values[i],
                    seidCache.GetRepositorySeid(orgId, repId, attrReal.OwnerId)));
            }

            return repAttrReals;
        }

        /// <summary>
        /// Like CreateAttributeRealizationInfo, but the source object is kept as a bare id and the
        /// timestamp is also read as ticks.
        /// </summary>
        static ReplicatedAttributeRealization BuildReplicatedAttributeRealization(
            RepId repId,
            ref AttributeRealizationRow attrReal,
            String value,
            SEID owner)
        {
            ReplicatedAttributeRealization repAttrReal = new ReplicatedAttributeRealization();

            repAttrReal.Id = attrReal.Id;
            repAttrReal.RepId = repId;
            repAttrReal.GUID = AttributeRealizationRow.GetGuid(ref attrReal);
            repAttrReal.Owner = owner;
            repAttrReal.UtcTimeStamp = new DateTime(attrReal.Timestamp);
            repAttrReal.AttributeId = attrReal.AttributeId;
            repAttrReal.SourceObject = attrReal.SourceObject;
            repAttrReal.Value = value;
            repAttrReal.Comment = string.Empty;

            return repAttrReal;
        }

        /// <summary>
        /// Removes, in place, rows of the internal hidden-branch attribute so internal markers are
        /// not reported to callers.
        /// </summary>
        static void FilterInternalAttributeRealizationRows(
            uint orgId,
            RepId repId,
            List<AttributeRealizationRow> rows,
            StorageFiles storageFiles)
        {
            // With no rows there is nothing to remove, so the attribute lookup is skipped.
            if (rows.Count == 0)
                return;

            int hiddenBranchAttrId = AttributeQuery.FindAttributeIdByGuid(
                orgId,
                repId,
                InternalAttributes.HiddenBranch.Guid,
                storageFiles);

            // -1 means the repository has no hidden-branch attribute, so no row can be internal.
            if (hiddenBranchAttrId == -1)
                return;

            // Iterating from the end keeps indices valid while RemoveAt shrinks the list.
            for (int i = rows.Count - 1; i >= 0; --i)
            {
                if (rows[i].AttributeId == hiddenBranchAttrId)
                    rows.RemoveAt(i);
            }
        }
    }
}
