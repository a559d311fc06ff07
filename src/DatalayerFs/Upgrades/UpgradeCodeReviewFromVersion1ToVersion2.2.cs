/*
 * Converts a repository's reviews file from version 1 to version 2 and, in the same pass, rebuilds
 * the review users file from the assignee stored in each old review row. Upgrade checks the
 * version, clears any stale temporary and review users files, creates both at their new versions
 * and maps all three files. UpgradeReviewFile locks the source and reserves space. UpgradeReviews
 * writes one new review row per old row and one user row per assigned review. The new reviews go
 * to a temporary file that is handed to the source for replacement, while the review users file is
 * written in place at its final path, so on failure both are deleted before the exception is
 * rethrown.
 */
using System;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeCodeReviewFromVersion1ToVersion2
    {
        public static void Upgrade(
            uint orgId,
            RepId repId,
            bool bIsMultiInstance,
            StorageFilePaths storageFilePaths,
            ShareFolder shareFolder)
        {
            string reviewFilePath = storageFilePaths.GetRepositoryReviewsFile(orgId, repId);
            // Only version 1 reviews files are converted. Any other version returns before the
            // review users file is touched.
            if (MemoryMappedStorageFile.GetFileVersion(reviewFilePath) != REVIEW_BASE_FILE_VERSION)
                return;

            string reviewUpgradeTmpPath = reviewFilePath + ".upgrade";
            if (File.Exists(reviewUpgradeTmpPath))
                File.Delete(reviewUpgradeTmpPath);

            string reviewUsersFilePath =
                storageFilePaths.GetRepositoryReviewUsersFile(orgId, repId);

            // Any existing review users file is discarded, because its whole content is
            // regenerated from the reviews file below.
            if (File.Exists(reviewUsersFilePath))
                File.Delete(reviewUsersFilePath);

            MemoryMappedStorageFile.Create(reviewUpgradeTmpPath, REVIEW_TARGET_FILE_VERSION);
            MemoryMappedStorageFile.Create(reviewUsersFilePath, REVIEW_USERS_FILE_VERSION);

            try
            {
                // The row sizes here (62 for the source, 56 for the target, 10 per user row) must
                // match the strides used in UpgradeReviews. Only the source uses the caller's
                // multi-instance flag.
                StandardPerfMemoryMappedFile reviewFileV1 =
                    MemoryMappedStorageFile.BuildStandard(
                        reviewFilePath,
                        REVIEW_BASE_FILE_VERSION,
                        62,
                        bIsMultiInstance,
                        shareFolder,
                        null,
                        SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                StandardPerfMemoryMappedFile reviewFileUpgradeTmp =
                    MemoryMappedStorageFile.BuildStandard(
                        reviewUpgradeTmpPath,
                        REVIEW_TARGET_FILE_VERSION,
                        56,
                        false,
                        shareFolder,
                        null,
                        SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                StandardPerfMemoryMappedFile reviewUsersFile =
                    MemoryMappedStorageFile.BuildStandard(
                        reviewUsersFilePath,
                        REVIEW_USERS_FILE_VERSION,
                        10,
                        false,
                        shareFolder,
                        null,
                        SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                UpgradeReviewFile(
                    reviewFileV1,
                    reviewFileUpgradeTmp,
                    reviewUsersFile);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Review upgrade for rep {0} failed. Error:{1}{2}{3}",
                        repId,
                        ex.Message,
                        Environment.NewLine,
                        ex.StackTrace);

                // Both created files are removed, so a retry sees neither a partial temporary
                // reviews file nor a partial users file.
                if (File.Exists(reviewUpgradeTmpPath))
                    File.Delete(reviewUpgradeTmpPath);

                if (File.Exists(reviewUsersFilePath))
                    File.Delete(reviewUsersFilePath);

                throw;
            }
        }

        static unsafe void UpgradeReviewFile(
            StandardPerfMemoryMappedFile srcReviewFile,
            IMemoryMappedStorageFile dstReviewFile,
            IMemoryMappedStorageFile reviewUserFile)
        {
            long srcLength;
            byte* srcData = srcReviewFile.AcquireForReplace(out srcLength);

            try
            {
                // For example, a 196-byte source holds (196 - 10) / 62 = 3 reviews, so 168 bytes
                // are reserved for new review rows and 30 bytes for user rows.
                long numReviewsToUpgrade = (srcLength - 10) / 62;

                long dstReviewLength = 56 * numReviewsToUpgrade;

                // we can have, as much, as many review users as
                // we have reviews. If a particular review has no reviewer, it
                // won't be prune in the upgraded reviews file:
                long reviewUsersLength = 10 * numReviewsToUpgrade;

                long dstReviewOffset;
                byte* dstReviewData = dstReviewFile.AcquireAppendPointer(
                    dstReviewLength, out dstReviewOffset);

                try
                {
                    // This is declared before the inner try so the finally can read it. Because it
                    // is passed as out, the callee updates this variable directly, and the finally
                    // sees the count reached so far even if conversion throws.
                    int addedReviewUsersCount = 0;
                    long srcReviewUsersOffset;
                    byte* reviewUserData = reviewUserFile.AcquireAppendPointer(
                        reviewUsersLength, out srcReviewUsersOffset);

                    try
                    {
                        UpgradeReviews(
                            srcData, srcLength,
                            dstReviewData, dstReviewOffset,
                            reviewUserData, srcReviewUsersOffset,
                            out addedReviewUsersCount);
                    }
                    finally
                    {
                        // Only the bytes actually written are released. In the three-review
                        // example, if one review has no assignee, 30 bytes were reserved but only
                        // 20 are released.
                        reviewUserFile.ReleaseAppendPointer(addedReviewUsersCount * 10);
                    }
                }
                finally
                {
                    // The full reviews reservation is released because every source row produces
                    // exactly one target row.
                    dstReviewFile.ReleaseAppendPointer(dstReviewLength);
                }

                // This commit happens only after both append pointers are released. On any failure
                // the source is rolled back instead.
                srcReviewFile.CommitForReplace(dstReviewFile.FilePath, ".v1");
            }
            catch
            {
                srcReviewFile.RollbackForReplace();
                throw;
            }
        }

        static unsafe void UpgradeReviews(
            byte* srcReviewsData, long srcReviewsLength,
            byte* dstReviewsData, long dstReviewsOffset,
            byte* reviewUsersData, long reviewUsersOffset,
            out int reviewUsersCount)
        {
            reviewUsersCount = 0;
            long reviewUsersOffsetToUse = reviewUsersOffset;
            long reviewsOffsetToUse = dstReviewsOffset;

            // Walks whole 62-byte rows after the first 10 bytes, matching the count used for the
            // reservations.
            for (long offsetToUse = 10;
                offsetToUse + 62 <= srcReviewsLength;
                offsetToUse += 62)
            {
                ReviewRow_Version1 review =
                    *(ReviewRow_Version1*) (srcReviewsData + offsetToUse);

                ReviewRow_Version2* dstRow =
                    (ReviewRow_Version2*) (dstReviewsData + reviewsOffsetToUse);

                *dstRow = ConvertToVersion1(ref review);

                // The target advances 56 bytes for each source row, and no review row is ever
                // skipped.
                reviewsOffsetToUse += 56;

                // An AssigneeId of -1 produces no user row. Otherwise one row is written with the
                // review id, the assignee, 0 and the review's status, so there is at most one user
                // row per review.
                if (review.AssigneeId != -1)
                {
                    ReviewUserRow_Version1 * rowReviewUser =
                        (ReviewUserRow_Version1*)(reviewUsersData + reviewUsersOffsetToUse);

                    *rowReviewUser = new ReviewUserRow_Version1(
                        review.Id,
                        review.AssigneeId,
                        0,
                        review.Status);

                    reviewUsersOffsetToUse += 10;
                    reviewUsersCount++;
                }
            }
        }

        static ReviewRow_Version2 ConvertToVersion1(ref ReviewRow_Version1 review)
        {
            // The shared fields are copied across. The assignee does not go into the new review
            // row, only into the users file, and the two trailing flags start as false.
            return new ReviewRow_Version2(
                review.Id,
                ReviewRow_Version1.GetGuidArray(ref review),
                review.OwnerId,
                review.Timestamp,
                review.ModifiedTimestamp,
                review.TitleOffset,
                review.TargetId,
                review.Status,
                review.TargetType,
                false,
                false);
        }

        const int REVIEW_BASE_FILE_VERSION = 1;
        const int REVIEW_TARGET_FILE_VERSION = 2;
        const int REVIEW_USERS_FILE_VERSION = 1;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
