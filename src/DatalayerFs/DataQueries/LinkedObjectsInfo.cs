/*
 * Collects owner, timestamp and comment for a set of object ids in bulk, so callers can then look
 * each one up by id. The two BuildFor methods read rows from the storage file of every object kind
 * an id might belong to. They fold those rows into owner-id and timestamp maps keyed by object id,
 * then pass them to Build. Build adds a comment for every requested id and keeps the repository's
 * SEID cache. Owners are stored as numeric ids and turned into a SEID on each GetOwner call.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    internal class LinkedObjectsInfo
    {
        /// <summary>
        /// Object id to owner id. Contains checks only this map, so an id with no resolved owner
        /// counts as absent.
        /// </summary>
        private readonly Dictionary<int, int> mMappedOwners;
        /// <summary>
        /// Holds an entry for every requested id, even ids that have no owner or timestamp.
        /// </summary>
        private readonly Dictionary<int, string> mMappedComments;
        /// <summary>
        /// Timestamps stored as ticks; GetTimestamp turns them back into a DateTime.
        /// </summary>
        private readonly Dictionary<int, long> mMappedTimestamps;

        /// <summary>
        /// Repository-level cache that maps owner ids to SEIDs and back.
        /// </summary>
        private readonly ThreadSafeBidirectionalCache<int, SEID> mSeidCache;

        /// <summary>
        /// Each id may be a changeset or a link realization, so both files are searched with the
        /// same id set.
        /// </summary>
        internal static LinkedObjectsInfo BuildForLinkRealizations(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindByChangesetObjectIds(objIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<LinkRealizationRow> linkRealizations = LinkRealizationReader.Read(
                new FindByLinkRealizationIds(objIds),
                storageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            // The sum is only a capacity hint; ids found in both lists take one entry each.
            int count = changesets.Count + linkRealizations.Count;
            Dictionary<int, int> mappedOwners = new(capacity: count);
            Dictionary<int, long> mappedDateTimes = new(capacity: count);

            foreach (ChangesetRow changeset in changesets)
            {
                mappedOwners[changeset.Id] = changeset.OwnerId;
                mappedDateTimes[changeset.Id] = changeset.TimeStamp;
            }

            foreach (LinkRealizationRow linkRealization in linkRealizations)
            {
                // Assignment through the indexer means that if an id matches both a changeset and
                // a link realization, the link realization's values win.
                mappedOwners[linkRealization.Id] = linkRealization.OwnerId;
                mappedDateTimes[linkRealization.Id] = linkRealization.Timestamp;
            }

            return Build(
                orgId, repId, objIds,
                mappedOwners, mappedDateTimes,
                storageFiles,
                seidCache, blobIndexCache);
        }

        /// <summary>
        /// Each id may be a changeset, branch, label, item or revision. The loops run in that
        /// order, so a later kind overwrites an earlier one when the same id matches both.
        /// </summary>
        internal static LinkedObjectsInfo BuildForAttributeRealizations(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindByChangesetObjectIds(objIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            List<BranchRow> branches = BranchReader.Read(
                new FindByBranchIds(objIds),
                storageFiles.GetRepositoryBranchesFile(orgId, repId));

            List<LabelRow> labels = LabelReader.Read(
                new FindByLabelIds(objIds),
                storageFiles.GetRepositoryLabelsFile(orgId, repId));

            List<ItemRow> items = ItemReader.Read(
                new FindByItemIds(objIds),
                storageFiles.GetRepositoryItemsFile(orgId, repId));

            // Revisions take their owner and timestamp from their changeset, through these fields.
            Dictionary<int, RevisionChangesetReader.Fields> csetInfoFieldsRevisions =
                GetRevisionFields(orgId, repId, objIds, storageFiles, seidCache);

            int count = changesets.Count + branches.Count + labels.Count +
                items.Count + csetInfoFieldsRevisions.Count;

            Dictionary<int, int> mappedOwners = new(capacity: count);
            Dictionary<int, long> mappedDateTimes = new(capacity: count);

            foreach (ChangesetRow changeset in changesets)
            {
                mappedOwners[changeset.Id] = changeset.OwnerId;
                mappedDateTimes[changeset.Id] = changeset.TimeStamp;
            }

            foreach (BranchRow branch in branches)
            {
                mappedOwners[branch.Id] = branch.OwnerId;
                mappedDateTimes[branch.Id] = branch.Timestamp;
            }

            foreach (LabelRow label in labels)
            {
                mappedOwners[label.Id] = label.OwnerId;
                mappedDateTimes[label.Id] = label.Timestamp;
            }

            foreach (ItemRow item in items)
            {
                mappedOwners[item.Id] = item.OwnerId;
                mappedDateTimes[item.Id] = item.Timestamp;
            }

            // Local memo from SEID to owner id, so each distinct owner needs at most one reverse
            // lookup in the cache.
            Dictionary<SEID, int> seids = new();
            ThreadSafeBidirectionalCache<int, SEID> cache =
                seidCache.GetRepositoryCache(orgId, repId);

            foreach (int revId in csetInfoFieldsRevisions.Keys)
            {
                // Stored as ticks to match the other rows and how GetTimestamp rebuilds the value.
                mappedDateTimes[revId] = csetInfoFieldsRevisions[revId].UtcTimeStamp.Ticks;

                if (seids.TryGetValue(csetInfoFieldsRevisions[revId].Owner,
                    out int foundId))
                {
                    mappedOwners[revId] = foundId;
                }
                else if (cache.TryGetReverse(
                    csetInfoFieldsRevisions[revId].Owner, out int newFoundId))
                {
                    seids[csetInfoFieldsRevisions[revId].Owner] = newFoundId;
                    mappedOwners[revId] = newFoundId;
                }
            }

            return Build(
                orgId, repId, objIds,
                mappedOwners, mappedDateTimes,
                storageFiles,
                seidCache, blobIndexCache);
        }

        /// <summary>
        /// Comments are read for every id in objIds, whether or not an owner or timestamp was found
        /// for it.
        /// </summary>
        internal static LinkedObjectsInfo Build(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            Dictionary<int, int> mappedOwners,
            Dictionary<int, long> mappedTimestamps,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            Dictionary<int, string> mappedComments = GetLinkObjectsMappedComments(
                orgId, repId, objIds, storageFiles, blobIndexCache);

            return new LinkedObjectsInfo(
                mappedOwners, mappedComments, mappedTimestamps,
                seidCache.GetRepositoryCache(orgId, repId));
        }

        private static Dictionary<int, RevisionChangesetReader.Fields>
            GetRevisionFields(
                uint orgId,
                RepId repId,
                HashSet<int> objIds,
                StorageFiles storageFiles,
                SeidCache seidCache)
        {
            List<RevisionRow> revisions = RevisionReader.Read(
                new FindByRevisionIds(objIds),
                storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            Dictionary<int, RevisionChangesetReader.Fields> fieldsByRevId =
                new(revisions.Count);

            // With no matching revisions, the changeset read is skipped and an empty map is
            // returned.
            if (revisions.Count == 0)
                return fieldsByRevId;

            Dictionary<int, RevisionChangesetReader.Fields> csetInfoFieldsRevisions =
                GetIndexedCsetFieldsFromRevisions(
                    orgId, repId,
                    revisions,
                    storageFiles,
                    seidCache);

            foreach (RevisionRow revision in revisions)
            {
                // The dictionary returned by GetIndexedCsetFieldsFromRevisions is indexed here by
                // changeset id. Add throws if a revision id repeats, and the indexer throws if a
                // changeset's fields are missing.
                fieldsByRevId.Add(
                    revision.Id, csetInfoFieldsRevisions[revision.ChangesetId]);
            }

            return fieldsByRevId;
        }

        private static Dictionary<int, RevisionChangesetReader.Fields>
            GetIndexedCsetFieldsFromRevisions(
                uint orgId,
                RepId repId,
                List<RevisionRow> revisions,
                StorageFiles storageFiles,
                SeidCache seidCache)
        {
            // A HashSet keeps the ids distinct, so revisions that share a changeset lead to one
            // read of it.
            HashSet<int> csetIds = new();
            foreach (RevisionRow revision in revisions)
            {
                csetIds.Add(revision.ChangesetId);
            }

            List<ChangesetRow> changesets = ChangesetReader.Read(
                new FindByChangesetIds(csetIds),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            Dictionary<int, RevisionChangesetReader.Fields> fieldsByRevId =
                RevisionChangesetReader.BuildChangesetInfoFieldsByRevision(
                    orgId, repId, changesets, seidCache);

            return fieldsByRevId;
        }

        private static Dictionary<int, string> GetLinkObjectsMappedComments(
            uint orgId,
            RepId repId,
            HashSet<int> objIds,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            // The set is copied to a list to fix an order, because ReadComments returns comments
            // by position: rawComments[i] belongs to objIdsList[i].
            List<int> objIdsList = new(objIds);
            List<string> rawComments = CommentReader.ReadComments(
                orgId, repId,
                objIdsList,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles
            );

            Dictionary<int, string> mappedComments = new(objIdsList.Count);
            for (int i = 0; i < objIdsList.Count; i++)
                mappedComments[objIdsList[i]] = rawComments[i];

            return mappedComments;
        }

        /// <summary>
        /// Keeps references to the given dictionaries rather than copies.
        /// </summary>
        private LinkedObjectsInfo(
            Dictionary<int, int> mappedOwners,
            Dictionary<int, string> mappedComments,
            Dictionary<int, long> mappedTimestamps,
            ThreadSafeBidirectionalCache<int, SEID> seidCache)
        {
            mMappedOwners = mappedOwners;
            mMappedComments = mappedComments;
            mMappedTimestamps = mappedTimestamps;

            mSeidCache = seidCache;
        }

        internal bool Contains(int objId)
        {
            return mMappedOwners.ContainsKey(objId);
        }

        /// <summary>
        /// Throws KeyNotFoundException when the id has no owner id, and NotSupportedException when
        /// that owner id is not in the SEID cache.
        /// </summary>
        internal SEID GetOwner(int objId)
        {
            if (mSeidCache.TryGetDirect(mMappedOwners[objId], out SEID cachedSeid))
                return cachedSeid;

            throw new System.NotSupportedException(
                $"Seid {mMappedOwners[objId]} is not found");
        }

        internal DateTime GetTimestamp(int objId)
        {
            // Throws KeyNotFoundException for an id with no stored timestamp.
            return new DateTime(mMappedTimestamps[objId]);
        }

        internal string GetComment(int objId)
        {
            // Any id passed to Build has an entry, though ReadComments decides its value.
            return mMappedComments[objId];
        }
    }
}
