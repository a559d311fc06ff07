/*
 * Reads review comment rows for one organization and repository from that repository's review
 * comments file, and turns them into ReviewCommentInfo or CodeReviewCommentInfo objects. Each
 * query first selects rows: all of them, rows matching a condition built from a GenericCondition,
 * rows for a set of review ids, or a single row by id. The change query then sorts the rows, and
 * the find queries page them. The rows then go to a list builder. It batch-reads the location
 * specs by offset from the specs file and the comment texts through CommentReader, pairs both with
 * the rows by index, and resolves each owner through the SeidCache. Nested comparers give
 * ascending or descending order by review id, creation timestamp or modified timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data.Replication;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers.Names;
using DatalayerFs.Serializers;

namespace DatalayerFs.DataQueries
{
    /// <summary>
    /// The class has no state of its own. Every method gets the storage files and caches as
    /// arguments, so calls for different organizations or repositories do not interfere.
    /// </summary>
    static class ReviewCommentQuery
    {
        /// <summary>
        /// Returns every row in the repository's review comments file. It applies no filtering,
        /// sorting or pagination, and keeps the order in which the reader returns the rows.
        /// </summary>
        internal static List<ReviewCommentInfo> GetAllReviewComments(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ReviewCommentRow> comments =
                ReviewCommentReader.ReadAll(
                    storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            return BuildReviewCommentInfoList(
                orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        internal static List<ReviewCommentInfo> FindReviewComments(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            // One CommentFinder is created per query and captured by the delegate below. Every
            // predicate translated while building this condition therefore shares the same
            // instance.
            CommentFinder commentFinder = new CommentFinder(orgId, repId, storageFiles, blobIndexCache);

            // The delegate turns a single Predicate into a condition over ReviewCommentRow.
            // GenericConditionBuilder combines those conditions according to the GenericCondition
            // it receives.
            IFindCondition<ReviewCommentRow> findCondition =
                GenericConditionBuilder<ReviewCommentRow>.BuildFindCondition(
                    genericCondition,
                    delegate (Predicate predicate)
                    { return ReviewCommentFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, commentFinder, storageFiles); });

            List<ReviewCommentRow> comments =
                ReviewCommentReader.Read(
                    findCondition,
                    storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            // Pagination runs only when the limit or the offset is nonzero; with both at zero, all
            // matching rows come back. A limit of 0 with a nonzero offset skips rows and returns
            // the rest. For example, offset 10 and limit 0 on 25 rows gives the last 15 rows.
            if (paginationLimit != 0 || paginationOffset != 0)
            {
                // This method does not sort, so Skip and Take page over the rows in the order the
                // reader returned them. For example, offset 10 and limit 5 on 30 rows gives rows
                // 10 to 14, counting from 0.
                IEnumerable<ReviewCommentRow> filtered = comments.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                {
                    filtered = filtered.Take((int)paginationLimit);
                }

                comments = filtered.ToList();
            }

            return BuildReviewCommentInfoList(
                orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Works like FindReviewComments, but orders the rows by the requested field and direction
        /// before paging. It returns CodeReviewCommentInfo, which also carries the parent id, type,
        /// changesets and modified time.
        /// </summary>
        internal static List<CodeReviewCommentInfo> FindChangeReviewComments(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            EnumQueryAttributeType orderByField,
            OrderType orderByType,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            CommentFinder commentFinder = new CommentFinder(orgId, repId, storageFiles, blobIndexCache);

            IFindCondition<ReviewCommentRow> findCondition =
                GenericConditionBuilder<ReviewCommentRow>.BuildFindCondition(
                    genericCondition,
                    delegate (Predicate predicate)
                    {
                        return ReviewCommentFindConditionBuilder.BuildFromPredicate(
                            orgId, repId, predicate, commentFinder, storageFiles);
                    });

            List<ReviewCommentRow> comments =
                ReviewCommentReader.Read(
                    findCondition,
                    storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            // The sort must happen before Skip and Take so that pages are cut from the ordered
            // sequence. For example, a descending Date order with offset 0 and limit 5 gives the
            // five comments with the largest Timestamp.
            SortReviewComments(comments, orderByField, orderByType);

            if (paginationLimit != 0 || paginationOffset != 0)
            {
                IEnumerable<ReviewCommentRow> filtered = comments.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                {
                    filtered = filtered.Take((int)paginationLimit);
                }

                comments = filtered.ToList();
            }

            return BuildCodeReviewCommentInfoList(
                orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Reads the rows for the given review ids, then checks for cancellation once. The read
        /// itself always runs to completion. If the process was canceled, an empty list comes back
        /// and the spec and text reads in the builder are skipped.
        /// </summary>
        internal static List<ReviewCommentInfo> GetReviewCommentsFromReviews(
            uint orgId,
            RepId repId,
            List<long> reviewIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ReviewCommentRow> comments =
                ReviewCommentReader.Read(
                    new FindByReviewCommentReviewIds(reviewIds),
                    storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            if (cancelableProcess.IsCanceled())
            {
                return new List<ReviewCommentInfo>();
            }

            return BuildReviewCommentInfoList(
                orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// Same selection and cancellation check as GetReviewCommentsFromReviews. The results are
        /// built with the replica builder, so each UtcTimeStamp comes from the row's modified
        /// timestamp rather than its creation timestamp.
        /// </summary>
        internal static List<ReviewCommentInfo> GetReviewCommentsFromReviewsForReplica(
            uint orgId,
            RepId repId,
            List<long> reviewIds,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<ReviewCommentRow> comments =
                ReviewCommentReader.Read(
                    new FindByReviewCommentReviewIds(reviewIds),
                    storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            if (cancelableProcess.IsCanceled())
            {
                return new List<ReviewCommentInfo>();
            }

            return BuildReviewCommentInfoListForReplica(
                orgId, repId, comments, storageFiles, seidCache, blobIndexCache);
        }

        /// <summary>
        /// ReadFirst yields an empty row when no comment has this id, and that case returns null.
        /// Otherwise the location spec and the text are read one at a time, not in a batch.
        /// </summary>
        internal static ReviewCommentInfo GetReviewCommentInfo(
            uint orgId,
            RepId repId,
            int reviewCommentId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            ReviewCommentRow comment = ReviewCommentReader.ReadFirst(
                new FindByReviewCommentId(reviewCommentId),
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            // The IsEmpty check must come before the reads below, because an empty row's
            // LocationSpecOffset and OwnerId do not belong to any comment.
            if (comment.IsEmpty())
                return null;

            string locationSpec = GetLocationSpec(
                orgId, repId, comment.LocationSpecOffset, storageFiles);
            string commentText = GetCommentText(
                orgId, repId, reviewCommentId, storageFiles, blobIndexCache);

            return BuildSingleReviewCommentInfo(
                repId, comment, seidCache.GetRepositorySeid(orgId, repId, comment.OwnerId),
                locationSpec, commentText);
        }

        /// <summary>
        /// Single-comment version of the change query. It returns null for an unknown id, just like
        /// GetReviewCommentInfo, but builds the richer CodeReviewCommentInfo.
        /// </summary>
        internal static CodeReviewCommentInfo GetCodeReviewCommentInfo(
            uint orgId,
            RepId repId,
            int reviewCommentId,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            ReviewCommentRow comment = ReviewCommentReader.ReadFirst(
                new FindByReviewCommentId(reviewCommentId),
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            if (comment.IsEmpty())
                return null;

            string locationSpec = GetLocationSpec(
                orgId, repId, comment.LocationSpecOffset, storageFiles);
            string commentText = GetCommentText(
                orgId, repId, reviewCommentId, storageFiles, blobIndexCache);

            return BuildSingleCodeReviewCommentInfo(
                repId, comment, seidCache.GetRepositorySeid(orgId, repId, comment.OwnerId),
                locationSpec, commentText);
        }

        /// <summary>
        /// Collects the ids and spec offsets in row order so that one batched read each fills
        /// locationsSpec and commentsText. Entry i of both lists is then paired with comments[i].
        /// This relies on both readers returning one entry per input, in input order; otherwise the
        /// loop would attach the wrong spec or text, or index past the end.
        /// </summary>
        static List<ReviewCommentInfo> BuildReviewCommentInfoList(
            uint orgId,
            RepId repId,
            List<ReviewCommentRow> comments,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> commentsId = new List<int>();
            List<long> locationSpecOffsets = new List<long>();

            // Both lists are filled in the same pass, so their positions always match the
            // positions in comments.
            foreach (ReviewCommentRow comment in comments)
            {
                commentsId.Add(comment.Id);
                locationSpecOffsets.Add(comment.LocationSpecOffset);
            }

            List<string> locationsSpec =
                NameReader.ReadNamesList(locationSpecOffsets,
                    storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
            List<string> commentsText = CommentReader.ReadComments(
                orgId, repId, commentsId, blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            // The capacity is preset to the row count because exactly one info is added per row.
            List<ReviewCommentInfo> ret = new List<ReviewCommentInfo>(comments.Count);

            for (int i = 0; i < comments.Count; i++)
            {
                ReviewCommentRow comment = comments[i];
                // The owner SEID is looked up in the cache for each row. Rows that share an owner
                // each make their own lookup call.
                ret.Add(BuildSingleReviewCommentInfo(repId, comment,
                    seidCache.GetRepositorySeid(orgId, repId, comment.OwnerId),
                    locationsSpec[i], commentsText[i]));
            }

            return ret;
        }

        /// <summary>
        /// Identical to BuildReviewCommentInfoList except that each element is built with
        /// BuildSingleReviewCommentInfoForReplica.
        /// </summary>
        static List<ReviewCommentInfo> BuildReviewCommentInfoListForReplica(
            uint orgId,
            RepId repId,
            List<ReviewCommentRow> comments,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> commentsId = new List<int>();
            List<long> locationSpecOffsets = new List<long>();

            foreach (ReviewCommentRow comment in comments)
            {
                commentsId.Add(comment.Id);
                locationSpecOffsets.Add(comment.LocationSpecOffset);
            }

            List<string> locationsSpec =
                NameReader.ReadNamesList(locationSpecOffsets,
                    storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
            List<string> commentsText = CommentReader.ReadComments(
                orgId, repId, commentsId, blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);

            List<ReviewCommentInfo> ret = new List<ReviewCommentInfo>(comments.Count);

            for (int i = 0; i < comments.Count; i++)
            {
                ReviewCommentRow comment = comments[i];
                ret.Add(BuildSingleReviewCommentInfoForReplica(repId, comment,
                    seidCache.GetRepositorySeid(orgId, repId, comment.OwnerId),
                    locationsSpec[i], commentsText[i]));
            }

            return ret;
        }

        /// <summary>
        /// Same batching and index pairing as BuildReviewCommentInfoList, producing
        /// CodeReviewCommentInfo elements for the change queries.
        /// </summary>
        static List<CodeReviewCommentInfo> BuildCodeReviewCommentInfoList(
            uint orgId,
            RepId repId,
            List<ReviewCommentRow> comments,
            StorageFiles storageFiles,
            SeidCache seidCache,
            BlobIndexCache blobIndexCache)
        {
            List<int> commentsId = new List<int>();
            List<long> locationSpecOffsets = new List<long>();

            foreach (ReviewCommentRow comment in comments)
            {
                commentsId.Add(comment.Id);
                locationSpecOffsets.Add(comment.LocationSpecOffset);
            }

            List<string> locationsSpec =
                NameReader.ReadNamesList(locationSpecOffsets,
                    storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
            List<string> commentsText = 
                CommentReader.ReadComments(
                    orgId, repId, commentsId, blobIndexCache.GetRepositoryCache(orgId, repId),
                    storageFiles);

            List<CodeReviewCommentInfo> ret = new List<CodeReviewCommentInfo>(comments.Count);

            for (int i = 0; i < comments.Count; i++)
            {
                ReviewCommentRow comment = comments[i];
                ret.Add(BuildSingleCodeReviewCommentInfo(repId, comment,
                    seidCache.GetRepositorySeid(orgId, repId, comment.OwnerId),
                    locationsSpec[i], commentsText[i]));
            }

            return ret;
        }

        /// <summary>
        /// Maps a row into a ReviewCommentInfo. The stored Timestamp is passed to the
        /// DateTime(long) constructor, which reads it as ticks and gives a DateTime whose Kind is
        /// Unspecified, even though the property is named UtcTimeStamp.
        /// </summary>
        static ReviewCommentInfo BuildSingleReviewCommentInfo(
            RepId repId,
            ReviewCommentRow comment,
            SEID owner,
            string locationSpec,
            string commentText)
        {
            ReviewCommentInfo ret = new ReviewCommentInfo();
            ret.Id = comment.Id;
            ret.RepId = repId;
            ret.GUID = comment.GetGuid();
            ret.Owner = owner;
            ret.UtcTimeStamp = new DateTime(comment.Timestamp);
            ret.ReviewId = comment.ReviewId;
            ret.RevisionId = comment.RevisionId;
            ret.LocationSpec = locationSpec;
            ret.Comment = commentText;
            return ret;
        }

        /// <summary>
        /// Differs from BuildSingleReviewCommentInfo only in UtcTimeStamp, which here takes its
        /// ticks from ModifiedTimestamp.
        /// </summary>
        static ReviewCommentInfo BuildSingleReviewCommentInfoForReplica(
            RepId repId,
            ReviewCommentRow comment,
            SEID owner,
            string locationSpec,
            string commentText)
        {
            ReviewCommentInfo ret = new ReviewCommentInfo();
            ret.Id = comment.Id;
            ret.RepId = repId;
            ret.GUID = comment.GetGuid();
            ret.Owner = owner;
            ret.UtcTimeStamp = new DateTime(comment.ModifiedTimestamp);
            ret.ReviewId = comment.ReviewId;
            ret.RevisionId = comment.RevisionId;
            ret.LocationSpec = locationSpec;
            ret.Comment = commentText;
            return ret;
        }

        /// <summary>
        /// Fills every field of the plain info plus the parent comment id, type and both changeset
        /// ids. It sets both timestamps from ticks.
        /// </summary>
        static CodeReviewCommentInfo BuildSingleCodeReviewCommentInfo(
            RepId repId,
            ReviewCommentRow comment,
            SEID owner,
            string locationSpec,
            string commentText)
        {
            CodeReviewCommentInfo ret = new CodeReviewCommentInfo();
            ret.Id = comment.Id;
            ret.RepId = repId;
            ret.GUID = comment.GetGuid();
            ret.Owner = owner;

            ret.UtcTimeStamp = new DateTime(comment.Timestamp);
            ret.UtcModifiedTimeStamp = new DateTime(comment.ModifiedTimestamp);

            ret.ReviewId = comment.ReviewId;
            ret.RevisionId = comment.RevisionId;
            ret.LocationSpec = locationSpec;
            ret.Comment = commentText;
            ret.ParentCommentId = comment.ParentCommentId;
            // The stored numeric type is cast straight to CodeReviewCommentType; no range check is
            // made here.
            ret.Type = (CodeReviewCommentType)comment.Type;
            ret.ChangesetId = comment.ChangesetId;
            ret.AppliedInChangesetId = comment.AppliedInChangesetId;

            return ret;
        }

        /// <summary>
        /// Wraps the single id in a one-element list so that the batched CommentReader can be
        /// reused, then returns the first entry of the result.
        /// </summary>
        static string GetCommentText(
            uint orgId,
            RepId repId,
            int reviewCommentId,
            StorageFiles storageFiles,
            BlobIndexCache blobIndexCache)
        {
            List<string> commentsText = CommentReader.ReadComments(
                orgId,
                repId,
                new List<int>(new int[] { reviewCommentId }),
                blobIndexCache.GetRepositoryCache(orgId, repId),
                storageFiles);
            return commentsText[0];
        }

        /// <summary>
        /// Reads one name at the given offset from the review comment specs file, the same file the
        /// batched list builders read from.
        /// </summary>
        static string GetLocationSpec(
            uint orgId,
            RepId repId,
            long locationSpecOffset,
            StorageFiles storageFiles)
        {
            return NameReader.ReadName(locationSpecOffset,
                storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId));
        }

        /// <summary>
        /// Sorts the list in place. OrderType.None leaves it untouched, and so does any field other
        /// than review id, Date or CommentModifiedDate, because no comparer is chosen for those.
        /// List.Sort is not stable, so rows with equal keys may come out in any order.
        /// </summary>
        static void SortReviewComments(
            List<ReviewCommentRow> list,
            EnumQueryAttributeType field,
            OrderType type)
        {
            if (type == OrderType.None)
                return;

            IComparer<ReviewCommentRow> comparer = null;

            switch (field)
            {
                case EnumQueryAttributeType.CommentReviewId:
                    comparer = new ReviewIdComparer(type);
                    break;
                case EnumQueryAttributeType.Date:
                    comparer = new DateComparer(type);
                    break;
                case EnumQueryAttributeType.CommentModifiedDate:
                    comparer = new ModifiedDateComparer(type);
                    break;
            }

            if (comparer != null)
                list.Sort(comparer);
        }

        /// <summary>
        /// Orders rows by ReviewId. Every OrderType other than Asc gives descending order.
        /// </summary>
        sealed class ReviewIdComparer : IComparer<ReviewCommentRow>
        {
            readonly OrderType mOrderType;

            public ReviewIdComparer(OrderType type)
            {
                mOrderType = type;
            }

            public int Compare(ReviewCommentRow x, ReviewCommentRow y)
            {
                // Swapping x and y reverses the order without negating the result. For example,
                // review ids 3 and 7 compare as 7.CompareTo(3), which is positive, so 7 sorts
                // before 3.
                if (mOrderType != OrderType.Asc)
                    return y.ReviewId.CompareTo(x.ReviewId);

                return x.ReviewId.CompareTo(y.ReviewId);
            }
        }

        /// <summary>
        /// Orders rows by their creation Timestamp ticks, comparing them directly. Any OrderType
        /// other than Asc gives descending order.
        /// </summary>
        sealed class DateComparer : IComparer<ReviewCommentRow>
        {
            readonly OrderType mOrderType;

            public DateComparer(OrderType type)
            {
                mOrderType = type;
            }

            public int Compare(ReviewCommentRow x, ReviewCommentRow y)
            {
                if (mOrderType != OrderType.Asc)
                    return y.Timestamp.CompareTo(x.Timestamp);

                return x.Timestamp.CompareTo(y.Timestamp);
            }
        }

        /// <summary>
        /// Orders rows by ModifiedTimestamp ticks, with the same swapped-argument descending rule
        /// as the other two comparers.
        /// </summary>
        sealed class ModifiedDateComparer : IComparer<ReviewCommentRow>
        {
            readonly OrderType mOrderType;

            public ModifiedDateComparer(OrderType type)
            {
                mOrderType = type;
            }

            public int Compare(ReviewCommentRow x, ReviewCommentRow y)
            {
                if (mOrderType != OrderType.Asc)
                    return y.ModifiedTimestamp.CompareTo(x.ModifiedTimestamp);

                return x.ModifiedTimestamp.CompareTo(y.ModifiedTimestamp);
            }
        }
    }
}
