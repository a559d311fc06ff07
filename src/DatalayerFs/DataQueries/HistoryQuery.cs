/*
 * Builds the history of one item as a flat array: the item's revisions, each tagged with whether
 * its data is available, archived or purged, followed by one entry for each distinct branch those
 * revisions sit on. GetRevisionHistory first calls FindRevisions, which reads revision records and
 * checks each against the purge list and the repository's blob index cache. It then passes the
 * built revisions to FindBranches, which collects their branch ids and fills each branch from
 * resolved names, comments and branch rows. Caches and storage paths are passed in by the caller
 * and are only read here.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Purge;
using DatalayerFs.Serializers;

using Codice.CM.Common;
using Codice.CM.Data;

namespace DatalayerFs.DataQueries
{
    internal static class HistoryQuery
    {
        internal static HistoryBase[] GetRevisionHistory(
            uint orgId,
            RepId repId,
            int itemId,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<HistoryRevision> revisions = FindRevisions(
                orgId, repId, itemId, storageFiles, seidCache, blobIndexCache);

            // With no revisions the result is null, not an empty array, and branches are never
            // looked up.
            if (revisions.Count == 0)
                return null;

            List<HistoryBranch> branches = FindBranches(
                orgId, repId, revisions, branchNameProvider, storageFiles, seidCache, blobIndexCache);

            // Revisions take the first revisions.Count slots and branches follow in first-seen
            // order, so with 3 revisions on 2 branches the array holds 5 entries, branches at
            // indexes 3 and 4.
            HistoryBase[] history = new HistoryBase[revisions.Count + branches.Count];

            for (int i = 0; i < revisions.Count; i++)
            {
                history[i] = revisions[i];
            }

            for (int i = 0; i < branches.Count; i++)
            {
                history[revisions.Count + i] = branches[i];
            }

            return history;
        }

        static List<HistoryRevision> FindRevisions(
            uint orgId,
            RepId repId,
            int itemId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<RevisionInfo> revisionInfos = RevisionQuery.GetItemRevisionInfos(
                orgId, repId, itemId, storageFiles, seidCache, blobIndexCache);

            List<HistoryRevision> revisions = new List<HistoryRevision>(revisionInfos.Count);
            // An item with no revision records returns the empty list before the purge file or
            // blob cache is touched.
            if (revisionInfos.Count == 0)
                return revisions;

            // Stays null when the organization has no purges file, which GetDataAvailability reads
            // as "nothing purged" and so skips reading purge data.
            HashSet<int> purgedRevisionIds = null;
            if (System.IO.File.Exists(storageFiles.Paths.GetPurgesFile(orgId)))
                purgedRevisionIds = PurgeQuery.GetPurgedRevisions(orgId, repId, storageFiles);

            ThreadSafeCache<DataRequest, long> repBlobIndexCache = blobIndexCache.GetRepositoryCache(orgId, repId);

            // One request is set up once with segment 0 and the external data type, and only its
            // objId is overwritten for each revision, so each cache lookup is keyed by revision id
            // plus these fixed fields.
            DataRequest dataRequest = new DataRequest();
            dataRequest.segment = 0;
            dataRequest.type = EnumDataType.enExternal;

            foreach (RevisionInfo revInfo in revisionInfos)
            {
                HistoryRevision.DataAvailability dataStatus = GetDataAvailability(
                    (int)revInfo.Id, repBlobIndexCache, purgedRevisionIds, ref dataRequest);

                revisions.Add(BuildHistoryRevision(revInfo, dataStatus));
            }

            return revisions;
        }

        /// <summary>
        /// Purged takes priority: a revision listed as purged is reported Purged even if the blob
        /// index cache also has an entry for it. Otherwise a cache hit for the revision's request
        /// means Archived, and a miss means Available.
        /// </summary>
        static HistoryRevision.DataAvailability GetDataAvailability(
            int revId,
            ThreadSafeCache<DataRequest, long> repBlobIndexCache,
            HashSet<int> purgedRevisionIds,
            ref DataRequest dataRequest)
        {
            if (purgedRevisionIds != null && purgedRevisionIds.Contains(revId))
                return HistoryRevision.DataAvailability.Purged;

            dataRequest.objId = revId;
            if (repBlobIndexCache.TryGet(dataRequest, out _))
                return HistoryRevision.DataAvailability.Archived;

            return HistoryRevision.DataAvailability.Available;
        }

        static HistoryRevision BuildHistoryRevision(
            RevisionInfo revInfo,
            HistoryRevision.DataAvailability dataStatus)
        {
            HistoryRevision revision = new HistoryRevision();
            revision.Id = revInfo.Id;
            revision.RepId = revInfo.RepId;
            revision.Owner = revInfo.Owner;
            revision.UtcTimeStamp = revInfo.UtcTimeStamp;
            // Any parent id below -1 is clamped to -1 (for example -5 becomes -1), while -1 and
            // every larger value pass through unchanged.
            revision.ParentRevisionId = revInfo.ParentId < -1L ? -1L : revInfo.ParentId;
            revision.Hash = revInfo.Hash;
            revision.Size = revInfo.Size;
            revision.BranchId = revInfo.BranchId;
            revision.ChangeSet = revInfo.Changeset;
            revision.IType = (int)revInfo.Type;
            revision.Comment = revInfo.Comment;
            revision.GUID = revInfo.GUID;
            revision.DataStatus = dataStatus;
            // Name is left empty because no name is resolved for a revision here.
            revision.Name = string.Empty;
            return revision;
        }

        static List<HistoryBranch> FindBranches(
            uint orgId,
            RepId repId,
            List<HistoryRevision> revisions,
            BranchNameResolver.IDataProvider branchNameProvider,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // Distinct branch ids in the order their revisions first appear; List.Contains is a
            // linear scan, so this costs grows with the square of the number of distinct branches.
            List<long> brLongIds = new List<long>();
            foreach (HistoryRevision history in revisions)
            {
                if (!brLongIds.Contains(history.BranchId))
                    brLongIds.Add(history.BranchId);
            }

            Dictionary<long, string> fullBranchNamesByBrId = BranchNameResolver.GetFullBranchNamesByBrId(
                orgId, repId, brLongIds, branchNameProvider);

            Dictionary<long, string> commentByBrLongId = GetBranchComments(
                orgId, repId, brLongIds, storageFiles, blobIndexCache);

            List<BranchRow> searchedBranchRows = BranchReader.Read(
                new FindByBranchIds(brLongIds), storageFiles.GetRepositoryBranchesFile(orgId, repId));

            var branchRowsById = new Dictionary<long, BranchRow>(searchedBranchRows.Count);
            foreach (var row in searchedBranchRows)
                branchRowsById[row.Id] = row;

            List<HistoryBranch> branches = new List<HistoryBranch>(brLongIds.Count);
            foreach (long brLongId in brLongIds)
            {
                HistoryBranch branch = new HistoryBranch();
                branch.Id = brLongId;
                // TryGetValue leaves Name null when the resolver returned no name for this branch.
                fullBranchNamesByBrId.TryGetValue(brLongId, out branch.Name);
                branch.RepId = repId;
                // GetBranchComments puts an entry for every id in brLongIds, so this lookup finds
                // a key for each branch.
                branch.Comment = commentByBrLongId[brLongId];

                // Every branch id must have a row in the repository branches file; otherwise the
                // indexer throws KeyNotFoundException.
                BranchRow branchRow = branchRowsById[brLongId];
                branch.Owner = seidCache.GetRepositorySeid(orgId, repId, branchRow.OwnerId);
                // The stored timestamp is used directly as DateTime ticks.
                branch.UtcTimeStamp = new DateTime(branchRow.Timestamp);
                branch.ParentBranchId = branchRow.ParentId;
                branch.FIdAcl = branchRow.AclId;
                branch.GUID = BranchRow.GetGuid(ref branchRow);
                branches.Add(branch);
            }

            return branches;
        }

        /// <summary>
        /// Reads one comment per branch and keys it by branch id. The ids are narrowed to int for
        /// CommentReader, and the results are matched back by position, so commentList[i] must
        /// belong to brLongIds[i], and the list must have at least as many entries as there are
        /// ids.
        /// </summary>
        static Dictionary<long, string> GetBranchComments(
            uint orgId,
            RepId repId,
            List<long> brLongIds,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<int> brIds = new List<int>(brLongIds.Count);
            foreach (long brLongId in brLongIds)
            {
                brIds.Add((int)brLongId);
            }

            List<string> commentList = CommentReader.ReadComments(
                orgId,
                repId,
                brIds,
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            Dictionary<long, string> commentByBrLongId = new Dictionary<long, string>(commentList.Count);
            for (int i = 0; i < brLongIds.Count; i++)
            {
                commentByBrLongId[brLongIds[i]] = commentList[i];
            }

            return commentByBrLongId;
        }
    }
}
