/*
 * Reads one repository's code reviews from its storage files and turns them into ReviewInfo
 * objects. Most list queries follow the same steps. First they select ReviewRow values from the
 * reviews file with a find condition. Then they read titles by offset from the titles file.
 * Finally BuildReviewInfoList loads reviewer rows and comment statistics in one batch each and
 * combines them per row. FindReviews also sorts and paginates the rows before that last step, so
 * only the kept page is built. GetBranchReviews adds reviews of the branch's changesets to reviews
 * of the branch itself. No state is kept between calls; each entry point receives the storage
 * files and SeidCache it needs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Codice.CM.Common;
using Codice.CM.Data.Replication;
using Codice.Utils;

using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

namespace DatalayerFs.DataQueries
{
    internal static class ReviewQuery
    {
        /// <summary>
        /// Returns null when no row has this id. The title is read straight from its offset instead
        /// of through a dictionary. Only users of type Reviewer are loaded. Comment statistics are
        /// requested with a one-element id set.
        /// </summary>
        internal static ReviewInfo GetReviewInfo(
            uint orgId,
            RepId repId,
            int reviewId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            ReviewRow review = ReviewReader.ReadFirst(
                new FindByReviewId(reviewId),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            // ReadFirst hands back a row that IsEmpty reports as empty when nothing matches, so
            // the null return tells the caller the review does not exist.
            if (ReviewRow.IsEmpty(ref review))
                return null;

            string reviewTitle = NameReader.ReadName(
                review.TitleOffset,
                storageFiles.GetRepositoryReviewTitlesFile(orgId, repId));

            List<ReviewUserRow> reviewers = ReviewUserReader.Read(
                new FindByReviewUserTypeAndReviewId(reviewId, ReviewUserRow.UserType.Reviewer),
                storageFiles.GetRepositoryReviewUsersFile(orgId, repId));

            Dictionary<int, ReviewCommentReader.Stats> reviewStats = ReviewCommentReader.ReadReviewStats(
                new FindByReviewCommentReviewIds(new HashSet<int> { review.Id }),
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));
            // If the statistics reader has no entry for this id, stats stays null, and
            // BuildSingleReviewInfo then leaves the comment counts at their defaults.
            reviewStats.TryGetValue(review.Id, out ReviewCommentReader.Stats stats);

            return BuildSingleReviewInfo(
                orgId, repId, ref review, reviewers, stats, reviewTitle, seidCache);
        }

        /// <summary>
        /// Reads only the status field of the row instead of building a full ReviewInfo.
        /// </summary>
        internal static CodeReviewStatus GetReviewStatus(
            uint orgId,
            RepId repId,
            int reviewId,
            StorageFiles storageFiles)
        {
            ReviewRow review = ReviewReader.ReadFirst(
                new FindByReviewId(reviewId),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            if (!ReviewRow.IsEmpty(ref review))
                return (CodeReviewStatus)review.Status;

            // A missing review is reported as UnderReview, so callers cannot tell an absent review
            // from one that is under review.
            return CodeReviewStatus.UnderReview;
        }

        /// <summary>
        /// Reads every row in the reviews file with no filter, then builds titles, reviewers and
        /// statistics for all of them.
        /// </summary>
        internal static List<ReviewInfo> GetAllReviews(
            uint orgId,
            RepId repId,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<ReviewRow> reviews = ReviewReader.ReadAll(
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            IReadOnlyDictionary<long, string> titles = BuildReviewTitleList(
                orgId, repId, reviews, storageFiles);

            return BuildReviewInfoList(
                orgId, repId, reviews, titles, storageFiles, seidCache);
        }

        /// <summary>
        /// Checks for cancellation after each storage read and returns an empty list, not a partial
        /// one, once the process is canceled.
        /// </summary>
        internal static List<ReviewInfo> GetBranchReviews(
            uint orgId,
            RepId repId,
            int branchId,
            ICancelableProcess cancelableProcess,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            IMemoryMappedStorageFile reviewsStorageFile = storageFiles.GetRepositoryReviewsFile(
                orgId, repId);

            List<ReviewRow> reviewRows = ReviewReader.Read(
                new FindByReviewTargetId(branchId, ObjectType.Branch),
                reviewsStorageFile);

            if (cancelableProcess.IsCanceled())
                return new List<ReviewInfo>();

            // Changeset reviews come back with TargetId already translated to changeset object
            // ids. The combined list therefore holds both kinds of target, told apart by
            // TargetType.
            reviewRows.AddRange(
                GetBranchChangesetReviews(orgId, repId, branchId, storageFiles));

            if (cancelableProcess.IsCanceled())
                return new List<ReviewInfo>();

            IReadOnlyDictionary<long, string> titles = BuildReviewTitleList(
                orgId, repId, reviewRows, storageFiles);

            return BuildReviewInfoList(
                orgId, repId, reviewRows, titles, storageFiles, seidCache);
        }

        internal static List<ReviewInfo> GetReviewsByTypeId(
            uint orgId,
            RepId repId,
            ObjectType type,
            int id,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<ReviewRow> reviews = ReviewReader.Read(
                new FindByReviewTargetId(id, type),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            IReadOnlyDictionary<long, string> titles = BuildReviewTitleList(
                orgId, repId, reviews, storageFiles);

            return BuildReviewInfoList(
                orgId, repId, reviews, titles, storageFiles, seidCache);
        }

        /// <summary>
        /// The IsMergeRequest filter runs after the full build. Reviewers and statistics are still
        /// loaded for rows that are then dropped.
        /// </summary>
        internal static List<ReviewInfo> GetMergeRequestsByBranchIds(
            uint orgId,
            RepId repId,
            HashSet<int> branchIds,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            List<ReviewRow> reviews = ReviewReader.Read(
                new FindByReviewTargetIds(branchIds, ObjectType.Branch),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            IReadOnlyDictionary<long, string> titles = BuildReviewTitleList(
                orgId, repId, reviews, storageFiles);

            return BuildReviewInfoList(
                orgId, repId, reviews, titles, storageFiles, seidCache)
                .Where(review => review.IsMergeRequest)
                .ToList();
        }

        /// <summary>
        /// Converts the generic condition tree into a row finder. Each leaf predicate is built by
        /// ReviewFindConditionBuilder with this org, repository and storage files, so predicates
        /// that need other storage can read it.
        /// </summary>
        internal static IList FindReviews(
            uint orgId,
            RepId repId,
            GenericCondition genericCondition,
            uint paginationLimit,
            uint paginationOffset,
            EnumQueryAttributeType orderByField,
            OrderType orderByType,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            IFindCondition<ReviewRow> finder = GenericConditionBuilder<ReviewRow>.BuildFindCondition(
                genericCondition,
                predicate =>
                    ReviewFindConditionBuilder.BuildFromPredicate(
                        orgId, repId, predicate, storageFiles));

            List<ReviewRow> reviews = ReviewReader.Read(
                finder, storageFiles.GetRepositoryReviewsFile(orgId, repId));

            // Titles are read before sorting because the title comparers look them up while
            // sorting. The dictionary covers every matched row, not just the page.
            IReadOnlyDictionary<long, string> titles = BuildReviewTitleList(
                orgId, repId, reviews, storageFiles);

            // Sorting happens before pagination so that the page is cut from the ordered list.
            SortReviews(reviews, titles, orderByField, orderByType);

            // Both values at zero mean no pagination. A zero limit with a nonzero offset only
            // skips rows. With 35 rows, offset 20 and limit 10 keep rows 20 to 29, while offset 30
            // and limit 0 keep rows 30 to 34.
            if (paginationLimit != 0 || paginationOffset != 0)
            {
                IEnumerable<ReviewRow> query = reviews.Skip((int)paginationOffset);

                if (paginationLimit > 0)
                    query = query.Take((int)paginationLimit);

                reviews = query.ToList();
            }

            return BuildReviewInfoList(
                orgId, repId, reviews, titles, storageFiles, seidCache);
        }

        /// <summary>
        /// Returns -1 when no review has this GUID. Otherwise it returns the int Id widened to
        /// long.
        /// </summary>
        internal static long GetReviewIdFromGuid(
            uint orgId,
            RepId repId,
            Guid guid,
            StorageFiles storageFiles)
        {
            ReviewRow reviewRow = ReviewReader.ReadFirst(
                new FindByReviewGuid(guid),
                storageFiles.GetRepositoryReviewsFile(orgId, repId));

            if (ReviewRow.IsEmpty(ref reviewRow))
                return -1L;

            return reviewRow.Id;
        }

        /// <summary>
        /// Returns every user row of the review whatever its user type, unlike the reviewer-only
        /// reads used to build ReviewInfo.
        /// </summary>
        internal static List<ReviewUserRow> GetReviewUsers(
            uint orgId,
            RepId repId,
            int reviewId,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile reviewUsersStorageFile = storageFiles
                .GetRepositoryReviewUsersFile(orgId, repId);

            return ReviewUserReader.Read(
                new FindByReviewUserReviewId(reviewId), reviewUsersStorageFile);
        }

        /// <summary>
        /// The statuses array is turned into a set for the finder. The result is the ReviewUserRow
        /// list itself, from which callers can read ReviewId.
        /// </summary>
        public static IEnumerable<ReviewUserRow> GetReviewIdsByReviewersAndStatus(
            uint orgId,
            RepId repId,
            HashSet<int> reviewerIds,
            int[] statuses,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile reviewUsersStorageFile = storageFiles
                .GetRepositoryReviewUsersFile(orgId, repId);

            return ReviewUserReader.Read(
                new FindByReviewUserReviewerIdsAndStatuses(reviewerIds, statuses.ToHashSet()),
                reviewUsersStorageFile);
        }

        /// <summary>
        /// Finds reviews whose target is any changeset of the branch. The changeset number stored
        /// as TargetId is then replaced with that changeset's object id.
        /// </summary>
        static List<ReviewRow> GetBranchChangesetReviews(
            uint orgId,
            RepId repId,
            int branchId,
            StorageFiles storageFiles)
        {
            List<ChangesetRow> csetRows = ChangesetQuery.GetAllBranchChangesets(
                orgId, repId, branchId, storageFiles);

            // Maps each changeset's ChangesetId to its row Id. The keys drive the search and the
            // values drive the translation.
            Dictionary<int, int> mapCsetIds = new Dictionary<int, int>(csetRows.Count);

            foreach (ChangesetRow row in csetRows)
            {
                // Dictionary.Add throws ArgumentException if two changeset rows of the branch
                // share a ChangesetId.
                mapCsetIds.Add(row.ChangesetId, row.Id);
            }

            IMemoryMappedStorageFile reviewsStorageFile = storageFiles.GetRepositoryReviewsFile(
                orgId, repId);

            // Changeset reviews are searched by changeset number, the map's keys, which shows that
            // their TargetId holds that number.
            List<ReviewRow> reviews = ReviewReader.Read(
                new FindByReviewTargetIds(mapCsetIds.Keys, ObjectType.ChangeSet),
                reviewsStorageFile);

            TranslateTargetReviewCsetIdsToObjIds(reviews, mapCsetIds);

            return reviews;
        }

        /// <summary>
        /// Each row was selected by a key of this map, so the indexer finds every TargetId. A
        /// TargetId outside the map would throw KeyNotFoundException.
        /// </summary>
        static void TranslateTargetReviewCsetIdsToObjIds(
            List<ReviewRow> reviews, Dictionary<int, int> mappedCsetIds)
        {
            for (int i = 0; i < reviews.Count; i++)
            {
                ReviewRow row = reviews[i];
                row.TargetId = mappedCsetIds[row.TargetId];
                // Writing the row back at index i keeps the change when ReviewRow is a value type,
                // because the list indexer returns a copy.
                reviews[i] = row;
            }
        }

        /// <summary>
        /// Collects the title offset of every row, duplicates included, and reads them into a
        /// dictionary keyed by offset. Callers later index this result with each row's TitleOffset,
        /// so it must be built from the same rows that are sorted or built.
        /// </summary>
        static IReadOnlyDictionary<long, string> BuildReviewTitleList(
            uint orgId,
            RepId repId,
            List<ReviewRow> reviews,
            StorageFiles storageFiles)
        {
            List<long> titleOffsets = new List<long>(reviews.Count);

            foreach (ReviewRow row in reviews)
            {
                titleOffsets.Add(row.TitleOffset);
            }

            return NameReader.ReadNamesDictionary(
                titleOffsets,
                storageFiles.GetRepositoryReviewTitlesFile(orgId, repId));
        }

        /// <summary>
        /// Loads reviewers and comment statistics with one read each for the whole id set, then
        /// joins them to each row by id. The output keeps the order of the input rows.
        /// </summary>
        static List<ReviewInfo> BuildReviewInfoList(
            uint orgId,
            RepId repId,
            List<ReviewRow> reviews,
            IReadOnlyDictionary<long, string> titles,
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            // The set removes repeated ids, so each review id is requested once from the users and
            // comments files.
            HashSet<int> reviewIds = new HashSet<int>(
                reviews.Select(info => info.Id));

            Dictionary<int, List<ReviewUserRow>> reviewers = GetReviewersByReview(
                orgId, repId, reviewIds, storageFiles);

            Dictionary<int, ReviewCommentReader.Stats> reviewsStats = ReviewCommentReader.ReadReviewStats(
                new FindByReviewCommentReviewIds(reviewIds),
                storageFiles.GetRepositoryReviewCommentsFile(orgId, repId));

            List<ReviewInfo> result = new List<ReviewInfo>(reviews.Count);

            for (int i = 0; i < reviews.Count; i++)
            {
                ReviewRow review = reviews[i];

                // A review with no reviewer rows gets a null list here. BuildSingleReviewInfo then
                // sets FIdAssignee to -1 and BuildReviewers returns an empty list.
                reviewers.TryGetValue(review.Id, out List<ReviewUserRow> reviewerList);
                reviewsStats.TryGetValue(review.Id, out ReviewCommentReader.Stats reviewStats);

                result.Add(BuildSingleReviewInfo(
                    orgId,
                    repId,
                    ref review,
                    reviewerList,
                    reviewStats,
                    titles[review.TitleOffset],
                    seidCache));
            }

            return result;
        }

        /// <summary>
        /// Groups reviewer rows by ReviewId. Reviews without reviewers are absent from the result.
        /// Within each list the rows keep the reader's order, and that order decides which reviewer
        /// becomes FIdAssignee.
        /// </summary>
        static Dictionary<int, List<ReviewUserRow>> GetReviewersByReview(
            uint orgId,
            RepId repId,
            HashSet<int> reviewIds,
            StorageFiles storageFiles)
        {
            IMemoryMappedStorageFile reviewUsersStorageFile = storageFiles
                .GetRepositoryReviewUsersFile(orgId, repId);

            List<ReviewUserRow> reviewers = ReviewUserReader.Read(
                new FindByReviewUserTypeAndReviewIds(
                    reviewIds, ReviewUserRow.UserType.Reviewer),
                reviewUsersStorageFile);

            // The capacity is the number of requested ids, which is the largest number of keys the
            // result can have.
            Dictionary<int, List<ReviewUserRow>> result = new Dictionary<int, List<ReviewUserRow>>(reviewIds.Count);

            foreach (ReviewUserRow row in reviewers)
            {
                if (!result.TryGetValue(row.ReviewId, out List<ReviewUserRow> list))
                {
                    list = new List<ReviewUserRow>();
                    result.Add(row.ReviewId, list);
                }

                list.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Copies the row fields into a new ReviewInfo and resolves the owner and reviewers to
        /// SEIDs through the SeidCache.
        /// </summary>
        static ReviewInfo BuildSingleReviewInfo(
            uint orgId,
            RepId repId,
            ref ReviewRow review,
            List<ReviewUserRow> reviewers,
            ReviewCommentReader.Stats stats,
            string title,
            SeidCache seidCache)
        {
            ReviewInfo result = new ReviewInfo();

            result.Id = review.Id;
            result.RepId = repId;
            result.GUID = ReviewRow.GetGuid(ref review);
            result.Owner = seidCache.GetRepositorySeid(orgId, repId, review.OwnerId);
            // The stored timestamps are passed as ticks to the DateTime constructor, which gives
            // them DateTimeKind.Unspecified even though the properties are named Utc.
            result.UtcTimeStamp = new DateTime(review.Timestamp);
            result.UtcModifiedTimeStamp = new DateTime(review.ModifiedTimestamp);
            result.Title = title;
            // The first reviewer in the list is taken as the assignee, and -1 stands for no
            // reviewers. For example, reviewer rows for users 7 and 12 give FIdAssignee 7.
            result.FIdAssignee = reviewers != null && reviewers.Count > 0
                ? reviewers[0].UserId
                : -1;
            result.Reviewers = BuildReviewers(orgId, repId, reviewers, seidCache);
            result.TargetType = (ObjectType)review.TargetType;
            result.StatusId = review.Status;
            result.TargetId = review.TargetId;
            // Comment is set to an empty string instead of being read from storage.
            result.Comment = string.Empty;

            // Stats is null when the comments file had no entry for this review, and the four
            // counts then keep their ReviewInfo defaults.
            if (stats != null)
            {
                result.CommentsCount = stats.CommentsCount;
                result.UserCommentsCount = stats.UserCommentsCount;
                result.UnresolvedChangesCount = stats.UnresolvedChangesCount;
                result.UnansweredQuestionsCount = stats.UnansweredQuestionsCount;
            }

            // The stored numeric values are cast straight to MergeRequestStatus, and Status to
            // CodeReviewStatus above, without a range check.
            result.MergeRequestStatus = (MergeRequestStatus)review.MergeRequestStatus;
            result.MergeDestinationBranchId = review.MergeDestinationBranchId;

            return result;
        }

        /// <summary>
        /// Never returns null, so ReviewInfo.Reviewers is always a list. Each reviewer's status is
        /// cast from the row's numeric status.
        /// </summary>
        static List<CodeReviewerInfo> BuildReviewers(
            uint orgId,
            RepId repId,
            List<ReviewUserRow> reviewers,
            SeidCache seidCache)
        {
            if (reviewers == null)
                return new List<CodeReviewerInfo>();

            List<CodeReviewerInfo> result = new List<CodeReviewerInfo>(reviewers.Count);

            foreach (ReviewUserRow row in reviewers)
            {
                result.Add(new CodeReviewerInfo
                {
                    Reviewer = seidCache.GetRepositorySeid(orgId, repId, row.UserId),
                    Status = (CodeReviewStatus)row.Status
                });
            }

            return result;
        }

        /// <summary>
        /// Sorts in place. OrderType.None or an unhandled field leaves the list in the reader's
        /// order. Any order type other than Asc is treated as descending.
        /// </summary>
        static void SortReviews(
            List<ReviewRow> list,
            IReadOnlyDictionary<long, string> titles,
            EnumQueryAttributeType field,
            OrderType type)
        {
            if (type == OrderType.None)
                return;

            IComparer<ReviewRow> comparer;

            switch (field)
            {
                case EnumQueryAttributeType.Id:
                    if (type == OrderType.Asc)
                        comparer = new IdAscComparer();
                    else
                        comparer = new IdDescComparer();
                    break;
                case EnumQueryAttributeType.Date:
                    if (type == OrderType.Asc)
                        comparer = new DateAscComparer();
                    else
                        comparer = new DateDescComparer();
                    break;
                case EnumQueryAttributeType.ReviewModifiedDate:
                    if (type == OrderType.Asc)
                        comparer = new ModifiedDateAscComparer();
                    else
                        comparer = new ModifiedDateDescComparer();
                    break;
                case EnumQueryAttributeType.ReviewStatus:
                    if (type == OrderType.Asc)
                        comparer = new CodeReviewStatusAscComparer();
                    else
                        comparer = new CodeReviewStatusDescComparer();
                    break;
                case EnumQueryAttributeType.ReviewMergeRequestStatus:
                    if (type == OrderType.Asc)
                        comparer = new MergeRequestStatusAscComparer();
                    else
                        comparer = new MergeRequestStatusDescComparer();
                    break;
                case EnumQueryAttributeType.ReviewTitle:
                    if (type == OrderType.Asc)
                        comparer = new TitleAscComparer(titles);
                    else
                        comparer = new TitleDescComparer(titles);
                    break;
                default:
                    return;
            }

            // List.Sort is not stable, so rows with equal keys, such as the same status, may end
            // up in any relative order.
            list.Sort(comparer);
        }

        /// <summary>
        /// Ascending by creation timestamp. Each Desc comparer below swaps the arguments of its Asc
        /// counterpart to reverse the order.
        /// </summary>
        class DateAscComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return x.Timestamp.CompareTo(y.Timestamp);
            }
        }

        class DateDescComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return y.Timestamp.CompareTo(x.Timestamp);
            }
        }

        /// <summary>
        /// Ascending by review Id. With ids 5, 2 and 9 the order becomes 2, 5, 9.
        /// </summary>
        class IdAscComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return x.Id.CompareTo(y.Id);
            }
        }

        class IdDescComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return y.Id.CompareTo(x.Id);
            }
        }

        /// <summary>
        /// Ascending by last-modified timestamp. This can differ from creation order when older
        /// reviews were edited later.
        /// </summary>
        class ModifiedDateAscComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return x.ModifiedTimestamp.CompareTo(y.ModifiedTimestamp);
            }
        }

        class ModifiedDateDescComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return y.ModifiedTimestamp.CompareTo(x.ModifiedTimestamp);
            }
        }

        /// <summary>
        /// Orders by the raw numeric status stored in the row, so the order follows the enum's
        /// numeric values, not their names.
        /// </summary>
        class CodeReviewStatusAscComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return x.Status.CompareTo(y.Status);
            }
        }

        class CodeReviewStatusDescComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return y.Status.CompareTo(x.Status);
            }
        }

        /// <summary>
        /// Orders by the raw numeric merge request status, again by value rather than by name.
        /// </summary>
        class MergeRequestStatusAscComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return x.MergeRequestStatus.CompareTo(y.MergeRequestStatus);
            }
        }

        class MergeRequestStatusDescComparer : IComparer<ReviewRow>
        {
            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return y.MergeRequestStatus.CompareTo(x.MergeRequestStatus);
            }
        }

        /// <summary>
        /// Compares titles from the offset dictionary built for the same rows. An offset missing
        /// from it would throw KeyNotFoundException during the sort.
        /// </summary>
        class TitleAscComparer : IComparer<ReviewRow>
        {
            IReadOnlyDictionary<long, string> mTitles;

            internal TitleAscComparer(IReadOnlyDictionary<long, string> titles)
            {
                mTitles = titles;
            }

            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                // Ordinal comparison uses character codes, so uppercase sorts before lowercase.
                // "Zeta" comes before "alpha" because 'Z' is 90 and 'a' is 97.
                return string.Compare(mTitles[x.TitleOffset], mTitles[y.TitleOffset], StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Same lookup as TitleAscComparer with the arguments swapped, giving reverse ordinal title
        /// order.
        /// </summary>
        class TitleDescComparer : IComparer<ReviewRow>
        {
            IReadOnlyDictionary<long, string> mTitles;

            internal TitleDescComparer(IReadOnlyDictionary<long, string> titles)
            {
                mTitles = titles;
            }

            int IComparer<ReviewRow>.Compare(ReviewRow x, ReviewRow y)
            {
                return string.Compare(mTitles[y.TitleOffset], mTitles[x.TitleOffset], StringComparison.Ordinal);
            }
        }
    }
}
