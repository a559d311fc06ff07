/*
 * Builds updated review and review-comment rows from the repository's memory-mapped storage files,
 * and deletes reviews and review comments together with the rows that hang off them. The two Build
 * methods load the stored row by id and throw if it is missing. They append a new title or
 * location spec name only when the text differs, and return the edited row without writing it to
 * the reviews or comments file here. Comment text is the exception: it lives in blob storage keyed
 * by comment id and is rewritten on the spot when it changes. Deletion runs dependents first:
 * comment rows, their text blobs, reviewer rows, and the review row last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using DatalayerFs;
using DatalayerFs.Caches;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Names;

using Codice.CM.Common;
using Codice.CM.Server;


namespace DatalayerFs.DataQueries  {

internal static class ReviewStore
{
   /// <summary>
   /// Overlays the caller's values on the stored review. Status is not taken from the status
   /// argument directly: it is recomputed from the reviewers list, and the argument is used only
   /// when that list has no type-0 entries.
   /// </summary>
   internal static ReviewRow BuildLegacyReviewToUpdate(
       uint orgId,
       RepId repId,
       int id,
       string title,
       int targetId,
       byte status,
       byte targetType,
       DateTime modified,
       List<ReviewUserRow> reviewers,
       StorageFiles storageFiles)
   {
      IMemoryMappedStorageFile reviewsFile =
         storageFiles.GetRepositoryReviewsFile(orgId, repId);

      ReviewRow review =
         ReviewReader.ReadFirst(new FindByReviewId(id), reviewsFile);

      if (ReviewRow.IsEmpty(ref review))
         throw new Exception(string.Format(
            "Review with ID {0} not found.", id));

      LockedStorageFile reviewTitlesFile =
         storageFiles.GetRepositoryReviewTitlesFile(orgId, repId);

      // Titles sit in a separate names file and the row keeps only their offset, so the old text
      // is read back to decide whether a new name is needed.
      string reviewTitle =
         NameReader.ReadName(review.TitleOffset, reviewTitlesFile);

      // NameWriter.Write returns the offset of the written name. Skipping it for unchanged titles
      // avoids appending a duplicate entry on every update.
      if (reviewTitle != title)
         review.TitleOffset = NameWriter.Write(title, reviewTitlesFile);

      review.TargetId = targetId;
      review.TargetType = targetType;
      review.Status = GetReviewGlobalStatusFromReviewers(reviewers, status);

      // Stored as DateTime ticks.
      review.ModifiedTimestamp = modified.Ticks;

      // Both merge-request fields are reset on every update, whatever the stored row held: status
      // 0 and destination branch id -1.
      review.MergeRequestStatus = 0;
      review.MergeDestinationBranchId = -1;

      return review;
   }

   /// <summary>
   /// Same pattern as the review builder, applied to a comment: the stored row is loaded, its
   /// timestamp, review id, revision id and location spec offset are replaced, and the edited row
   /// is returned.
   /// </summary>
   internal static ReviewCommentRow BuildReviewCommentToUpdate(
       uint orgId,
       RepId repId,
       int id,
       int reviewId,
       int revisionId,
       string locationSpec,
       string commentText,
       DateTime timestamp,
       StorageFiles storageFiles,
       BlobIndexCache blobIndexCache)
   {
      IMemoryMappedStorageFile reviewCommentsFile =
         storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

      ReviewCommentRow reviewComment = ReviewCommentReader.ReadFirst(
         new FindByReviewCommentId(id), reviewCommentsFile);

      if (ReviewCommentRow.IsEmpty(ref reviewComment))
         throw new Exception(string.Format(
            "Review comment with ID {0} not found.", id));

      reviewComment.ModifiedTimestamp = timestamp.Ticks;
      reviewComment.ReviewId = reviewId;
      reviewComment.RevisionId = revisionId;

      LockedStorageFile reviewCommentSpecsFile =
         storageFiles.GetRepositoryReviewCommentSpecsFile(orgId, repId);

      string reviewSpecName = NameReader.ReadName(
         reviewComment.LocationSpecOffset, reviewCommentSpecsFile);

      if (reviewSpecName != locationSpec)
         reviewComment.LocationSpecOffset =
            NameWriter.Write(locationSpec, reviewCommentSpecsFile);

      // The stored text is read back first. UpdateComment rewrites the blob and the repository's
      // blob index cache only when the text actually changed.
      if (!IsSameReviewCommentText(
              orgId,
              repId,
              reviewComment.Id,
              commentText,
              storageFiles,
              blobIndexCache))
      {
         CommentWriter.UpdateComment(
             orgId,
             repId,
             reviewComment.Id,
             commentText,
             storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
             blobIndexCache.GetRepositoryCacheToUpdate(orgId, repId),
             storageFiles);
      }

      return reviewComment;
   }

   /// <summary>
   /// Reads the id and offset of every matching review once, before anything is deleted. For each
   /// review it deletes its comment rows, the text blobs of the comment ids returned, and its
   /// reviewer rows. All review rows are then removed in a single DeleteMany call using the
   /// collected offsets. Here blobIndexCache may be null; the null-conditional passes null on to
   /// DeleteComments.
   /// </summary>
   internal static void DeleteReviewsForCondition(
       uint orgId,
       RepId repId,
       IFindCondition<ReviewRow> condition,
       StorageFiles storageFiles,
       BlobIndexCache blobIndexCache)
   {
      IMemoryMappedStorageFile reviewsFile =
          storageFiles.GetRepositoryReviewsFile(orgId, repId);

      List<ReviewReader.IdAndOffset> idsAndOffsets =
          ReviewReader.ReadIdsAndOffsets(condition, reviewsFile);

      IMemoryMappedStorageFile reviewCommentsFile =
          storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

      foreach (ReviewReader.IdAndOffset idAndOffset in idsAndOffsets)
      {
         HashSet<int> commentIdsDeleted =
             ReviewCommentWriter.Delete(
                 new FindByReviewCommentReviewId(idAndOffset.Id),
                 reviewCommentsFile);

         CommentWriter.DeleteComments(
             commentIdsDeleted,
             storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
             blobIndexCache?.GetRepositoryCacheToUpdate(orgId, repId));

         ReviewUserWriter.Delete(
             new FindByReviewUserReviewId(idAndOffset.Id),
             storageFiles.GetRepositoryReviewUsersFile(orgId, repId),
             false);
      }

      ObjectRemover.DeleteMany(
          idsAndOffsets.Select((r) => r.Offset).ToList(),
          reviewsFile);
   }

   /// <summary>
   /// An offset of -1 means no such review, and the exception is thrown before anything is touched.
   /// Otherwise the comments, their text, the reviewer rows and finally the review row are deleted
   /// in that order.
   /// </summary>
   internal static void DeleteReview(
       uint orgId,
       RepId repId,
       int reviewId,
       StorageFiles storageFiles,
       BlobIndexCache blobIndexCache)
   {

      IMemoryMappedStorageFile reviewsFile =
          storageFiles.GetRepositoryReviewsFile(orgId, repId);

      long offset = ReviewReader.ReadOffset(reviewId, reviewsFile);

      if (offset == -1)
         throw new Exception(string.Format(
             "Review with ID {0} not found.", reviewId));

      IMemoryMappedStorageFile reviewCommentsFile =
          storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

      HashSet<int> commentIdsDeleted =
          ReviewCommentWriter.Delete(
              new FindByReviewCommentReviewId(reviewId),
              reviewCommentsFile);

      CommentWriter.DeleteComments(
          commentIdsDeleted,
          storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
          blobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));

      ReviewUserWriter.Delete(
          new FindByReviewUserReviewId(reviewId),
          storageFiles.GetRepositoryReviewUsersFile(orgId, repId),
          false);

      ObjectRemover.Delete(offset, reviewsFile);
   }

   /// <summary>
   /// Removes only the matching comment rows and their text blobs; unlike DeleteReviewComment, no
   /// review's modified timestamp is updated.
   /// </summary>
   internal static void DeleteReviewCommentsForCondition(
        uint orgId,
        RepId repId,
        IFindCondition<ReviewCommentRow> condition,
       StorageFiles storageFiles,
       BlobIndexCache blobIndexCache)
   {
      IMemoryMappedStorageFile reviewCommentsFile =
          storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

      HashSet<int> commentIdsDeleted =
          ReviewCommentWriter.Delete(condition, reviewCommentsFile);

      CommentWriter.DeleteComments(
          commentIdsDeleted,
          storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
          blobIndexCache?.GetRepositoryCacheToUpdate(orgId, repId));
   }

   /// <summary>
   /// The offset lookup drives the not-found check and the removal.
   /// </summary>
   internal static void DeleteReviewComment(
       uint orgId,
       RepId repId,
       int reviewCommentId,
       StorageFiles storageFiles,
       BlobIndexCache blobIndexCache)
   {
      IMemoryMappedStorageFile reviewCommentsFile =
          storageFiles.GetRepositoryReviewCommentsFile(orgId, repId);

      long offset = ReviewCommentReader.ReadFirstOffset(
          reviewCommentId,
          reviewCommentsFile);

      if (offset == -1)
         throw new Exception(string.Format(
             "Review comment with ID {0} not found.", reviewCommentId));

      // The full row is read before removal because its ReviewId is needed afterwards, to bump the
      // parent review's modified timestamp to the current time.
      ReviewCommentRow reviewComment = ReviewCommentReader.ReadFirst(
          new FindByReviewCommentId(reviewCommentId),
          reviewCommentsFile);

      ObjectRemover.Delete(offset, reviewCommentsFile);

      ReviewWriter.UpdateModifiedTimestamp(
         reviewComment.ReviewId,
         SystemDateTime.GetDateTime().Ticks,
         storageFiles.GetRepositoryReviewsFile(orgId, repId));

      CommentWriter.DeleteComment(
          reviewCommentId,
          storageFiles.GetRepositoryBlobIndexFile(orgId, repId),
          blobIndexCache.GetRepositoryCacheToUpdate(orgId, repId));
   }

   /// <summary>
   /// Reads the stored text for this single comment id through the read-only repository cache. It
   /// returns false unless exactly one text comes back and it equals the new text, so a comment
   /// with no stored text is treated as changed.
   /// </summary>
   static bool IsSameReviewCommentText(
        uint orgId,
        RepId repId,
        int objId,
        string newCommentText,
        StorageFiles storageFiles,
        BlobIndexCache blobIndexCache)
   {
      List<int> commentIds = new List<int>();
      commentIds.Add(objId);

      List<string> comments = CommentReader.ReadComments(
          orgId,
          repId,
          commentIds,
          blobIndexCache.GetRepositoryCache(orgId, repId),
          storageFiles);

      return comments.Count == 1 && comments[0] == newCommentText;
   }

   /// <summary>
   /// Delegates to GetReviewer with the same matching rule.
   /// </summary>
   internal static ReviewUserRow GetReviewerToRemove(
         int reviewerId,
         IEnumerable<ReviewUserRow> reviewUsers)
   {
      return GetReviewer(reviewerId, reviewUsers);
   }

   /// <summary>
   /// Linear scan returning the first row whose UserId matches and whose Type is 0. When none
   /// matches it returns ReviewUserRow.Empty, never null.
   /// </summary>
   internal static ReviewUserRow GetReviewer(
        int reviewerId,
        IEnumerable<ReviewUserRow> reviewUsers)
   {
      foreach (ReviewUserRow reviewUser in reviewUsers)
      {
         if (reviewUser.UserId == reviewerId && reviewUser.Type == 0)
            return reviewUser;
      }

      return ReviewUserRow.Empty;
   }

   /// <summary>
   /// Only type-0 rows count. Any such row with status 2 is returned at once, and later rows are
   /// not examined. If no type-0 rows exist, noReviewersStatus is returned. Otherwise the result is
   /// 1 when every counted row has a non-zero status, else 0. Example: statuses [1, 0] give 2
   /// counted and 1 non-zero, so 0; [1, 1] give 1; [1, 2, 0] give 2.
   /// </summary>
   static byte GetReviewGlobalStatusFromReviewers(
        List<ReviewUserRow> reviewers,
        byte noReviewersStatus)
   {
      int numOfReviewers = 0;
      int numOfReviewersWithNoPendingStatus = 0;

      foreach (ReviewUserRow reviewer in reviewers)
      {
         if (reviewer.Type != 0)
            continue;

         if (reviewer.Status == 2)
            return reviewer.Status;

         numOfReviewers++;

         if (reviewer.Status != 0)
            numOfReviewersWithNoPendingStatus++;
      }

      if (numOfReviewers == 0)
         return noReviewersStatus;

      return (byte)(numOfReviewers == numOfReviewersWithNoPendingStatus ?
         1 : 0);
   }
}
}
