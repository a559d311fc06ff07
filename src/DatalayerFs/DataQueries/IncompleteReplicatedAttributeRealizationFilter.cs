/*
 * Removes, in place, replicated attribute realizations whose attribute or source object cannot be
 * found in this repository. It collects the attribute ids and source object ids of all
 * realizations. It then looks the attribute ids up in the attributes file, and the source objects
 * in turn among changesets, branches, labels, items and finally the revision index cache. A
 * realization survives only when both its ids were found. Ids are narrowed to int before every
 * lookup.
 */
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Common.Replication;

namespace DatalayerFs.DataQueries
{
    internal static class IncompleteReplicatedAttributeRealizationFilter
    {
        internal static void FilterIncomplete(
            uint orgId,
            RepId repId,
            List<ReplicatedAttributeRealization> attributeRealizations,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            // An empty list returns before any storage file or cache is touched.
            if (attributeRealizations.Count == 0)
                return;

            HashSet<int> involvedObjectsAtts = new HashSet<int>();
            HashSet<int> involvedAttributeIds = new HashSet<int>();

            foreach (ReplicatedAttributeRealization attReal in attributeRealizations)
            {
                involvedAttributeIds.Add((int)attReal.AttributeId);
                involvedObjectsAtts.Add((int)attReal.SourceObject);
            }

            HashSet<int> existingAttributes = GetExistingAttributes(
                orgId, repId, involvedAttributeIds, storageFiles);

            HashSet<int> existingObjects = GetExistingObjects(
                orgId, repId, involvedObjectsAtts, storageFiles, revisionIndexCache);

            // Iterates backwards so removing an entry does not skip the next one.
            for (int i = attributeRealizations.Count - 1; i >= 0; i--)
            {
                if (!IsCompleteAttributeRealization(
                        attributeRealizations[i],
                        existingAttributes,
                        existingObjects))
                    attributeRealizations.RemoveAt(i);
            }
        }

        static bool IsCompleteAttributeRealization(
            ReplicatedAttributeRealization attReal,
            HashSet<int> existingAttributes,
            HashSet<int> existingObjects)
        {
            return existingAttributes.Contains((int)attReal.AttributeId)
                && existingObjects.Contains((int)attReal.SourceObject);
        }

        static HashSet<int> GetExistingAttributes(
            uint orgId,
            RepId repId,
            HashSet<int> involvedAttributeIds,
            StorageFiles storageFiles)
        {
            HashSet<int> existingAttributeIds = new HashSet<int>();

            List<AttributeRow> attributeRows = AttributeReader.Read(
                new FindByAttributeIds(involvedAttributeIds),
                storageFiles.GetRepositoryAttributesFile(orgId, repId));

            foreach (AttributeRow row in attributeRows)
                existingAttributeIds.Add(row.Id);

            return existingAttributeIds;
        }

        /// <summary>
        /// Looks an object up in each store in turn and stops as soon as the found set is as large
        /// as the requested set. For example, with 3 requested ids and 3 found among changesets,
        /// branches, labels, items and revisions are never read. Since the found set only gains ids
        /// taken from matching rows or from involvedObjectsIds, equal counts mean every requested
        /// id has been found.
        /// </summary>
        static HashSet<int> GetExistingObjects(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            RevisionIndexCache revisionIndexCache)
        {
            HashSet<int> existingObjectIds = new HashSet<int>();

            FillExistingCsets(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);

            if (existingObjectIds.Count == involvedObjectsIds.Count)
                return existingObjectIds;

            FillExistingBranches(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);

            if (existingObjectIds.Count == involvedObjectsIds.Count)
                return existingObjectIds;

            FillExistingLabels(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);

            if (existingObjectIds.Count == involvedObjectsIds.Count)
                return existingObjectIds;

            FillExistingItems(
                orgId, repId, involvedObjectsIds, storageFiles, existingObjectIds);

            if (existingObjectIds.Count == involvedObjectsIds.Count)
                return existingObjectIds;

            FillExistingRevisions(
                orgId, repId, involvedObjectsIds, revisionIndexCache, existingObjectIds);

            return existingObjectIds;
        }

        static void FillExistingCsets(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<ChangesetRow> changesetRows = ChangesetReader.Read(
                new FindByChangesetObjectIds(involvedObjectsIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            foreach (ChangesetRow row in changesetRows)
                existingObjectIds.Add(row.Id);
        }

        static void FillExistingBranches(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<BranchRow> branchRows = BranchReader.Read(
                new FindByBranchIds(involvedObjectsIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            foreach (BranchRow row in branchRows)
                existingObjectIds.Add(row.Id);
        }

        static void FillExistingLabels(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<LabelRow> labelRows = LabelReader.Read(
                new FindByLabelIds(involvedObjectsIds),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            foreach (LabelRow row in labelRows)
                existingObjectIds.Add(row.Id);
        }

        static void FillExistingItems(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            StorageFiles storageFiles,
            HashSet<int> existingObjectIds)
        {
            List<ItemRow> items = ItemReader.Read(
                new FindByItemIds(involvedObjectsIds),
                storageFiles.GetRepositoryItemsFile(orgId, repId));

            foreach (ItemRow row in items)
                existingObjectIds.Add(row.Id);
        }

        /// <summary>
        /// Revisions are checked against the repository's revision index cache rather than read
        /// from a rows file; only requested ids that the cache contains are added.
        /// </summary>
        static void FillExistingRevisions(
            uint orgId,
            RepId repId,
            HashSet<int> involvedObjectsIds,
            RevisionIndexCache revisionIndexCache,
            HashSet<int> existingObjectIds)
        {
            ThreadSafeCache<int, long> repRevisionIndexCache =
                revisionIndexCache.GetRepositoryCache(orgId, repId);

            foreach (int involvedObjId in involvedObjectsIds)
            {
                if (repRevisionIndexCache.Contains(involvedObjId))
                    existingObjectIds.Add(involvedObjId);
            }
        }
    }
}
