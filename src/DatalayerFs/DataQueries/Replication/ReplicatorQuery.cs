/*
 * Answers the replicator's data requests for one repository by delegating to this data layer's
 * query and reader classes. Those classes read repository files located through StorageFiles and
 * resolve SEIDs and blobs through the two caches. Most methods narrow long ids from the
 * replication interface to int before querying. They check the cancelable process between steps
 * and return an empty or partial list once it is canceled. Progress goes to the ReplicatorProgress
 * as an absolute count, a running sum, or one increment per row built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;
using Codice.CM.Server.Serialization.Replication;
using Codice.LogWrapper;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries.Replication
{
    internal class ReplicatorQuery : IReplicatorQuery
    {
        /// <summary>
        /// The three dependencies are stored as given and shared by every query, and none of them
        /// is checked for null.
        /// </summary>
        internal ReplicatorQuery(
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mBlobIndexCache = blobIndexCache;
        }

        List<ItemInfo> IReplicatorQuery.GetBranchItems(
            uint orgId,
            RepId repId,
            long branchId,
            ICollection<long> itemIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Branch ids must fit in an int, because the cast keeps only the low 32 bits of the
            // long.
            List<ItemInfo> items = ItemQuery.GetBranchItems(
                orgId,
                repId,
                (int)branchId,
                itemIdsToLoad,
                cancelableProcess,
                mStorageFiles,
                mSeidCache);

            // Set replaces the progress value with this call's count rather than adding to it.
            replicatorProgress.Set(items.Count);
            return items;
        }

        List<BranchInfo> IReplicatorQuery.GetBranchesFromIds(
            uint orgId,
            RepId repId,
            ICollection<long> branchIds,
            ICancelableProcess cancelableProcess)
        {
            // This is pure delegation: branch ids stay long here and no progress is reported.
            return BranchQuery.GetBranchesFromIds(orgId,
                repId,
                branchIds,
                cancelableProcess,
                mStorageFiles,
                mSeidCache,
                mBlobIndexCache);
        }

        List<MarkerInfo> IReplicatorQuery.GetBranchLabels(
            uint orgId,
            RepId repId,
            long brId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Labels are gathered only from the branch's complete changesets, which are read
            // before the first cancellation check.
            List<ChangesetRow> branchCompleteCsets = ChangesetQuery.GetCompleteBranchChangesets(
                orgId, repId, (int)brId, mStorageFiles);

            // A cancel after the changeset read returns an empty list instead of a partial one.
            if (cancelableProcess.IsCanceled())
                return new List<MarkerInfo>();

            List<int> completeCsetIds = new List<int>(branchCompleteCsets.Count);

            // Only the ChangesetId of each row is passed on to the label query.
            foreach (var cset in branchCompleteCsets)
                completeCsetIds.Add(cset.ChangesetId);

            List<MarkerInfo> completeLabels = LabelQuery.GetLabelsFromChangesets(
                orgId, repId, completeCsetIds, cancelableProcess, mStorageFiles, mSeidCache, mBlobIndexCache);

            replicatorProgress.Set(completeLabels.Count);
            return completeLabels;
        }

        List<ReviewInfo> IReplicatorQuery.GetBranchReviews(
            uint orgId,
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Reviews are selected by the int-cast branch id, and progress is set to the number
            // returned.
            List<ReviewInfo> reviews = ReviewQuery.GetBranchReviews(
                orgId, repId, (int)branchId, cancelableProcess, mStorageFiles, mSeidCache);

            replicatorProgress.Set(reviews.Count);
            return reviews;
        }

        List<ReviewCommentInfo> IReplicatorQuery.GetReviewComments(
            uint orgId,
            RepId repId,
            List<long> reviewsIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<ReviewCommentInfo> reviewComments = ReviewCommentQuery.
                GetReviewCommentsFromReviewsForReplica(
                    orgId, repId, reviewsIds, cancelableProcess, mStorageFiles, mSeidCache, mBlobIndexCache);

            // Unlike most methods here, progress accumulates: the new comments are added to the
            // current value, so successive calls add up rather than overwrite.
            replicatorProgress.Set(replicatorProgress.GetValue() + reviewComments.Count);
            return reviewComments;
        }

        List<ReplicatedAttributeRealization> IReplicatorQuery.GetAttributeRealizationsFromBranchObjects(
            uint orgId,
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<long> branchObjsIds = BranchQuery.GetBranchObjectIds(orgId, repId, (int)branchId, mStorageFiles);

            // A result of -1 is left out. Any other id is appended, so attribute realizations on
            // the changeset-zero object are returned with the branch's own objects.
            int csetZeroObjectId = ChangesetQuery.GetChangesetZeroObjectId(orgId, repId, mStorageFiles);

            if (csetZeroObjectId != -1)
                branchObjsIds.Add(csetZeroObjectId);

            // The cancellation check comes after both id reads, so a canceled run returns empty
            // before the attribute query starts.
            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedAttributeRealization>();

            List<ReplicatedAttributeRealization> attrReals = AttributeRealizationQuery.GetReplicatedAttributeRealizations(
                orgId, repId, branchObjsIds, cancelableProcess, mStorageFiles, mSeidCache);

            replicatorProgress.Set(attrReals.Count);
            return attrReals;
        }

        List<AttributeInfo> IReplicatorQuery.GetAttributes(
            uint orgId,
            RepId repId,
            List<long> attributeIdsToLoad,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Attribute ids are narrowed to int one by one, in order, to match AttributeQuery's
            // int-based lookup.
            List<int> attributeIds = new List<int>(attributeIdsToLoad.Count);

            foreach (long attrId in attributeIdsToLoad)
            {
                attributeIds.Add((int)attrId);
            }

            List<AttributeInfo> attributes = AttributeQuery.GetAttributesById(
                orgId,
                repId,
                attributeIds,
                cancelableProcess,
                mStorageFiles,
                mSeidCache,
                mBlobIndexCache);

            replicatorProgress.Set(attributes.Count);
            return attributes;
        }

        List<ChangesetInfo> IReplicatorQuery.GetChangesets(
            uint orgId,
            RepId repId,
            long branchId,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Changesets are taken from the branch itself, whereas GetPartialChangesets looks up
            // an explicit list of changeset ids.
            List<ChangesetInfo> branchCompleteCsets = BranchQuery.GetChangesetsOnBranch(
                orgId,
                repId,
                (int)branchId,
                cancelableProcess,
                mStorageFiles,
                mSeidCache,
                mBlobIndexCache);

            replicatorProgress.Set(branchCompleteCsets.Count);
            return branchCompleteCsets;
        }

        List<ChangesetInfo> IReplicatorQuery.GetPartialChangesets(
            uint orgId,
            RepId repId,
            List<long> pendingToReadCsetIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            List<ChangesetInfo> csetsFound = ChangesetQuery.FindChangesetsByNumber(
                orgId,
                repId,
                pendingToReadCsetIds,
                mStorageFiles,
                mSeidCache,
                mBlobIndexCache);

            replicatorProgress.Set(csetsFound.Count);
            return csetsFound;
        }

        List<ReplicatedMoveRealization> IReplicatorQuery.GetMoveRealizations(
            uint orgId,
            RepId repId,
            DateTime startingDate,
            DateTime endDate,
            Dictionary<long, ReplicatedObjectInfoPusher> replicatedObjects,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // The find condition built from the two dates filters the rows read from the
            // repository's move realizations file.
            List<MoveRealizationRow> moveRealRows = MoveRealizationReader.Read(
                new FindByMoveRealizationDateInterval(startingDate, endDate),
                mStorageFiles.GetRepositoryMoveRealizationsFile(orgId, repId));

            // A cancel right after the read returns nothing, even though rows were already loaded.
            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedMoveRealization>();

            List<ReplicatedMoveRealization> replicatedMoveReals = new List<ReplicatedMoveRealization>();

            for (int i = 0; i < moveRealRows.Count; ++i)
            {
                // A cancel inside the loop stops early and returns the realizations built so far,
                // not an empty list.
                if (cancelableProcess.IsCanceled())
                    break;

                MoveRealizationRow moveRealRow = moveRealRows[i];

                // A null dictionary turns filtering off. Otherwise a row is kept only if its
                // source revision id is a key of replicatedObjects.
                if (replicatedObjects != null && !replicatedObjects.ContainsKey(moveRealRow.SrcRevId))
                    continue;

                replicatedMoveReals.Add(BuildReplicatedMoveRealization(orgId, repId, ref moveRealRow));
                // Progress is set to the running count after each added row, so it ends equal to
                // the size of the result.
                replicatorProgress.Set(replicatedMoveReals.Count);
            }

            return replicatedMoveReals;
        }

        List<SEID> IReplicatorQuery.GetSeidsFromIds(uint orgId,
            RepId repId,
            List<long> seidIds)
        {
            List<SEID> seids = new List<SEID>(seidIds.Count);

            foreach (long seidId in seidIds)
            {
                // Ids are resolved in input order with no cancellation check, so the result lines
                // up index by index with seidIds.
                seids.Add(mSeidCache.GetRepositorySeid(orgId, repId, (int)seidId));
            }

            return seids;
        }

        List<ReplicatedObjectInfoPusher> IReplicatorQuery.GetUnconnectedObjects(uint orgId,
            RepId repId,
            List<long> unconnectedIds,
            ICancelableProcess cancelableProcess)
        {
            // Ids without a GUID in the table are skipped, so the result can be shorter than
            // unconnectedIds. Iterating unconnectedIds rather than the dictionary keeps the
            // caller's order.
            Dictionary<long, Guid> foundGuids = GuidTableQuery.GetGuidTableIndexedById(
                orgId, repId, unconnectedIds, mStorageFiles);

            // The capacity is the number of GUIDs found, which is the most entries the result can
            // hold.
            List<ReplicatedObjectInfoPusher> unconnected = new List<ReplicatedObjectInfoPusher>(foundGuids.Count);

            foreach (long id in unconnectedIds)
            {
                if (!foundGuids.TryGetValue(id, out Guid guid))
                    continue;

                unconnected.Add(BuildReplicatedObjectInfoPusher(id, guid));
            }

            return unconnected;
        }

        List<ReplicatedLinkRealization> IReplicatorQuery.GetLinkRealizations(uint orgId,
            RepId repId,
            long branchId,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Link realizations are found through the branch's complete changesets: the changeset
            // row ids are matched against the link realization rows.
            List<LinkRealizationRow> linkRealRows = GetLinkRealizationsAffectingChangesets(
                orgId, repId, ChangesetQuery.GetCompleteBranchChangesets(orgId, repId, (int)branchId, mStorageFiles));

            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedLinkRealization>();

            List<ReplicatedLinkRealization> existingLinks = new List<ReplicatedLinkRealization>(linkRealRows.Count);

            for (int i = 0; i < linkRealRows.Count; ++i)
            {
                if (cancelableProcess.IsCanceled())
                    break;

                LinkRealizationRow linkRealRow = linkRealRows[i];
                // Ids already in addedLinkReals are skipped, so anything the caller has already
                // collected is left out of the result.
                if (addedLinkReals.Contains(linkRealRow.Id))
                    continue;

                existingLinks.Add(BuildReplicatedLinkRealization(orgId, repId, ref linkRealRow));
                // Progress is incremented once per built row, so it accumulates on top of any
                // value left by earlier calls.
                replicatorProgress.Increment();
            }

            return existingLinks;
        }

        List<ReplicatedLinkRealization> IReplicatorQuery.GetRelatedIntervals(uint orgId,
            RepId repId,
            List<long> intervalIds,
            List<long> intervalRealSrcIds,
            ICollection<long> addedLinkReals,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // The find condition combines both id lists to select rows from the repository's link
            // realizations file.
            List<LinkRealizationRow> linkRealRows = LinkRealizationReader.Read(
                new FindByLinkRealizationIdsOrSrcIds(intervalRealSrcIds, intervalIds),
                mStorageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            if (cancelableProcess.IsCanceled())
                return new List<ReplicatedLinkRealization>();

            List<ReplicatedLinkRealization> relatedIntervals = new List<ReplicatedLinkRealization>();

            for (int i = 0; i < linkRealRows.Count; ++i)
            {
                // Here a cancel returns the partial list directly, which has the same effect as
                // the break used in the other loops.
                if (cancelableProcess.IsCanceled())
                    return relatedIntervals;

                LinkRealizationRow linkRealRow = linkRealRows[i];
                if (addedLinkReals.Contains(linkRealRow.Id))
                    continue;

                replicatorProgress.Increment();
                relatedIntervals.Add(BuildReplicatedLinkRealization(orgId, repId, ref linkRealRow));
            }

            return relatedIntervals;
        }

        List<LinkInfo> IReplicatorQuery.GetLinksById(uint orgId,
            RepId repId,
            List<long> linkIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Link ids are narrowed to int for LinkQuery. Progress then adds the found count to
            // the existing value instead of replacing it.
            List<int> ids = new List<int>(linkIds.Count);

            foreach (long id in linkIds)
            {
                ids.Add((int)id);
            }

            List<LinkInfo> links = LinkQuery.GetLinksById(
                orgId, repId, ids, cancelableProcess, mStorageFiles, mSeidCache, mBlobIndexCache);

            replicatorProgress.Set(replicatorProgress.GetValue() + links.Count);
            return links;
        }

        List<ReplicatedRevisionMerge> IReplicatorQuery.GetRevisionMerges(
            uint orgId,
            RepId repId,
            List<long> relevantLinkRealIds,
            ICancelableProcess cancelableProcess,
            ReplicatorProgress replicatorProgress)
        {
            // Merges are looked up by the ids of their link realizations, not by merge ids of
            // their own.
            List<int> mergesIds = new List<int>(relevantLinkRealIds.Count);

            foreach (long mergeId in relevantLinkRealIds)
                mergesIds.Add((int)mergeId);

            // Unlike the other link queries, the file is read with no cancellation check before
            // it. Inside the loop, a cancel keeps the merges converted so far.
            List<RevisionMergeRow> revisionMerges = RevisionMergeReader.Read(
                new FindByRevisionMergeLinkRealizationIds(mergesIds),
                mStorageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            List<ReplicatedRevisionMerge> replicatedRevisionsMerges =
                new List<ReplicatedRevisionMerge>(revisionMerges.Count);

            foreach (RevisionMergeRow revisionMerge in revisionMerges)
            {
                if (cancelableProcess.IsCanceled())
                    break;

                ReplicatedRevisionMerge replicatedRevisionMerge = new ReplicatedRevisionMerge();
                replicatedRevisionMerge.Type = revisionMerge.Type;
                replicatedRevisionMerge.LinkRealId = revisionMerge.LinkRealizationId;
                replicatedRevisionMerge.SrcRevId = revisionMerge.SourceRevisionId;
                replicatedRevisionMerge.DstRevId = revisionMerge.DestinationRevisionId;
                replicatedRevisionsMerges.Add(replicatedRevisionMerge);
                replicatorProgress.Increment();
            }

            return replicatedRevisionsMerges;
        }

        List<LinkRealizationRow> GetLinkRealizationsAffectingChangesets(
            uint orgId,
            RepId repId,
            List<ChangesetRow> csets)
        {
            List<int> csetIds = new List<int>(csets.Count);

            // Each changeset row's Id becomes an object id that the link realization condition
            // matches against.
            foreach (ChangesetRow cset in csets)
                csetIds.Add(cset.Id);

            FindByLinkRealizationObjects findCondition = new FindByLinkRealizationObjects(csetIds);
            return LinkRealizationReader.Read(findCondition, mStorageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));
        }

        ReplicatedMoveRealization BuildReplicatedMoveRealization(
            uint orgId,
            RepId repId,
            ref MoveRealizationRow moveReal)
        {
            // The stored timestamp is a tick count turned into a DateTime, and the owner's numeric
            // id is resolved back to a SEID through the cache.
            ReplicatedMoveRealization replicatedMoveRealization = new ReplicatedMoveRealization();
            replicatedMoveRealization.Id = moveReal.Id;
            replicatedMoveRealization.RepId = repId;
            replicatedMoveRealization.GUID = new Guid(moveReal.Guid);
            replicatedMoveRealization.Owner = mSeidCache.GetRepositorySeid(orgId, repId, moveReal.OwnerId);
            replicatedMoveRealization.UtcTimeStamp = new DateTime(moveReal.Timestamp);
            replicatedMoveRealization.ItemId = moveReal.ItemId;
            replicatedMoveRealization.SrcDirRevId = moveReal.SrcRevId;
            replicatedMoveRealization.SrcCMPath = moveReal.SrcPath;
            replicatedMoveRealization.DstDirRevId = moveReal.DstRevId;
            replicatedMoveRealization.DstCMPath = moveReal.DstPath;
            return replicatedMoveRealization;
        }

        ReplicatedLinkRealization BuildReplicatedLinkRealization(
            uint orgId,
            RepId repId,
            ref LinkRealizationRow linkReal)
        {
            ReplicatedLinkRealization replicatedLinkRealization = new ReplicatedLinkRealization();
            replicatedLinkRealization.Id = linkReal.Id;
            replicatedLinkRealization.RepId = repId;
            // The GUID comes from a static helper on the row type, while the move realization
            // builds its GUID directly from the row's field.
            replicatedLinkRealization.GUID = LinkRealizationRow.GetGuid(ref linkReal);
            replicatedLinkRealization.UtcTimeStamp = new DateTime(linkReal.Timestamp);
            replicatedLinkRealization.Owner = mSeidCache.GetRepositorySeid(orgId, repId, linkReal.OwnerId);
            replicatedLinkRealization.LinkId = linkReal.LinkId;
            replicatedLinkRealization.SrcId = linkReal.SrcId;
            replicatedLinkRealization.DstId = linkReal.DstId;
            return replicatedLinkRealization;
        }

        /// <summary>
        /// Objects are built as references carrying only their id and GUID, with -1 for both the
        /// SEID id and the ACL id.
        /// </summary>
        ReplicatedObjectInfoPusher BuildReplicatedObjectInfoPusher(long id, Guid guid)
        {
            return new ReplicatedObjectInfoPusher
            {
                ObjectId = id,
                GUID = guid,
                seidId = -1,
                aclId = -1,
                bIsReference = true
            };
        }

        readonly SeidCache mSeidCache;
        readonly StorageFiles mStorageFiles;
        readonly BlobIndexCache mBlobIndexCache;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }

}
