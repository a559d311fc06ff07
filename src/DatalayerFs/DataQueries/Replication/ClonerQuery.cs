/*
 * Serves a repository clone from the storage files through IClonerQuery, with one method per
 * object kind. Most methods check the cancelable process once and then hand the whole read to the
 * matching per-kind query, passing the storage files and caches given to the constructor. Link
 * realizations, revision merges and move realizations are read here row by row, with a
 * cancellation check before each row. Attribute realizations pass the process on instead.
 * GetSeidIdResolver builds a resolver over the same seid cache.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.CM.Data.Replication;

using DatalayerFs.Caches;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries.Replication
{
    /// <summary>
    /// Reads every object of a repository from the storage files, for a clone. On cancellation a
    /// method returns an empty list, or whatever it has built so far.
    /// </summary>
    internal class ClonerQuery : IClonerQuery
    {
        /// <summary>
        /// Stores the files and caches that every method passes on; the revision index cache is
        /// used only for attribute realizations.
        /// </summary>
        internal ClonerQuery(
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache,
            RevisionIndexCache revisionIndexCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
            mBlobIndexCache = blobIndexCache;
            mRevisionIndexCache = revisionIndexCache;
        }

        List<BranchInfo> IClonerQuery.GetAllBranches(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            // Cancellation is checked only before the call, so a cancel during BranchQuery is not
            // seen here; the other delegating methods behave the same way.
            if (cancelableProcess.IsCanceled())
                return new List<BranchInfo>();

            return BranchQuery.GetAllBranches(
                orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<ChangesetInfo> IClonerQuery.GetAllChangesets(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            if (cancelableProcess.IsCanceled())
                return new List<ChangesetInfo>();

            return ChangesetQuery.GetAllChangesets<ChangesetInfo>(
                orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<ItemInfo> IClonerQuery.GetAllItems(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            if (cancelableProcess.IsCanceled())
                return new List<ItemInfo>();

            return ItemQuery.GetAllItems(orgId, repId, mStorageFiles, mSeidCache);
        }

        List<MarkerInfo> IClonerQuery.GetAllLabels(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            if (cancelableProcess.IsCanceled())
                return new List<MarkerInfo>();

            return LabelQuery.GetAllLabels(
                orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<LinkInfo> IClonerQuery.GetAllLinks(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            if (cancelableProcess.IsCanceled())
                return new List<LinkInfo>();

            return LinkQuery.GetAllLinks(
                orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<ReplicatedLinkRealization> IClonerQuery.GetAllLinkRealizations(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            // All rows are read before the first cancellation check, so cancelling does not avoid
            // the file read; it only stops the conversion.
            List<LinkRealizationRow> rows = LinkRealizationReader.ReadAll(
                mStorageFiles.GetRepositoryLinkRealizationsFile(orgId, repId));

            List<ReplicatedLinkRealization> result = new List<ReplicatedLinkRealization>(rows.Count);

            for (int i = 0; i < rows.Count; i++)
            {
                // Checked per row: a cancel seen at row 500 of 1000 returns the first 500
                // converted realizations.
                if (cancelableProcess.IsCanceled())
                    break;

                LinkRealizationRow row = rows[i];

                ReplicatedLinkRealization linkReal = new ReplicatedLinkRealization();
                linkReal.Id = row.Id;
                linkReal.RepId = repId;
                linkReal.GUID = LinkRealizationRow.GetGuid(ref row);
                // Timestamps are stored as DateTime ticks, and the owner id is resolved to its
                // seid through the shared cache.
                linkReal.UtcTimeStamp = new DateTime(row.Timestamp);
                linkReal.Owner = mSeidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
                linkReal.LinkId = row.LinkId;
                linkReal.SrcId = row.SrcId;
                linkReal.DstId = row.DstId;
                result.Add(linkReal);
            }

            return result;
        }

        List<ReplicatedRevisionMerge> IClonerQuery.GetAllRevisionMerges(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            // Read gets no condition, and every row is loaded before any cancellation check.
            List<RevisionMergeRow> rows = RevisionMergeReader.Read(
                null, mStorageFiles.GetRepositoryRevisionMergesFile(orgId, repId));

            List<ReplicatedRevisionMerge> result = new List<ReplicatedRevisionMerge>(rows.Count);

            foreach (RevisionMergeRow row in rows)
            {
                if (cancelableProcess.IsCanceled())
                    break;

                ReplicatedRevisionMerge merge = new ReplicatedRevisionMerge();
                // Ids are copied as stored, without resolving them to revisions or realizations.
                merge.Type = row.Type;
                merge.LinkRealId = row.LinkRealizationId;
                merge.SrcRevId = row.SourceRevisionId;
                merge.DstRevId = row.DestinationRevisionId;
                result.Add(merge);
            }

            return result;
        }

        List<ReplicatedMoveRealization> IClonerQuery.GetAllMoveRealizations(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            // Every row is read, moves and removes alike; a remove keeps its destination fields
            // exactly as stored.
            List<MoveRealizationRow> rows = MoveRealizationReader.ReadAll(
                mStorageFiles.GetRepositoryMoveRealizationsFile(orgId, repId));

            List<ReplicatedMoveRealization> result = new List<ReplicatedMoveRealization>(rows.Count);

            foreach (MoveRealizationRow row in rows)
            {
                if (cancelableProcess.IsCanceled())
                    break;

                ReplicatedMoveRealization moveReal = new ReplicatedMoveRealization();
                moveReal.Id = row.Id;
                moveReal.RepId = repId;
                moveReal.GUID = new Guid(row.Guid);
                moveReal.Owner = mSeidCache.GetRepositorySeid(orgId, repId, row.OwnerId);
                moveReal.UtcTimeStamp = new DateTime(row.Timestamp);
                moveReal.ItemId = row.ItemId;
                // Directory revisions stay as ids here, unlike the find queries, which resolve
                // them to RevisionInfo objects.
                moveReal.SrcDirRevId = row.SrcRevId;
                moveReal.SrcCMPath = row.SrcPath;
                moveReal.DstDirRevId = row.DstRevId;
                moveReal.DstCMPath = row.DstPath;
                result.Add(moveReal);
            }

            return result;
        }

        List<AttributeInfo> IClonerQuery.GetAllAttributes(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            if (cancelableProcess.IsCanceled())
                return new List<AttributeInfo>();

            return AttributeQuery.GetAllAttributes(
                orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        List<ReplicatedAttributeRealization> IClonerQuery.GetAllAttributeRealizations(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            // There is no check here: the process is passed down, so AttributeRealizationQuery
            // decides when to stop. This is the only method that uses the revision index cache.
            return AttributeRealizationQuery.GetAllReplicatedAttributeRealizations(
                orgId, repId, cancelableProcess, mStorageFiles, mSeidCache, mRevisionIndexCache);
        }

        List<ReviewInfo> IClonerQuery.GetAllReviews(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            if (cancelableProcess.IsCanceled())
                return new List<ReviewInfo>();

            return ReviewQuery.GetAllReviews(orgId, repId, mStorageFiles, mSeidCache);
        }

        List<ReviewCommentInfo> IClonerQuery.GetAllReviewComments(
            uint orgId, RepId repId, ICancelableProcess cancelableProcess)
        {
            if (cancelableProcess.IsCanceled())
                return new List<ReviewCommentInfo>();

            return ReviewCommentQuery.GetAllReviewComments(
                orgId, repId, mStorageFiles, mSeidCache, mBlobIndexCache);
        }

        ISeidIdResolver IClonerQuery.GetSeidIdResolver(uint orgId)
        {
            // A new resolver is created per call, bound to orgId and backed by the shared seid
            // cache.
            return new FsSeidIdResolver(orgId, mSeidCache);
        }

        readonly StorageFiles mStorageFiles;
        readonly SeidCache mSeidCache;
        /// <summary>
        /// Passed to the branch, changeset, label, link, attribute and review-comment queries;
        /// items and reviews are read without it.
        /// </summary>
        readonly BlobIndexCache mBlobIndexCache;
        readonly RevisionIndexCache mRevisionIndexCache;
    }
}
