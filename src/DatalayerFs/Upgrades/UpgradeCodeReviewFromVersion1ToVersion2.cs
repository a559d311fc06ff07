/*
 * Upgrades one repository's reviews file from version 1 to version 2 and, in the same pass, builds
 * a new review users file from each review's assignee. Version 1 review rows (62 bytes) become
 * 56-byte version 2 rows that no longer carry the assignee; every review with an assignee produces
 * one 10-byte user row. Upgrade creates the ".upgrade" destination and a new users file and opens
 * all three as memory-mapped storage files. UpgradeReviewFile reserves worst-case space in the
 * users file, converts through UpgradeReviews, releases only the bytes actually used, and commits
 * the reviews replacement. On failure both new files are deleted and the exception is rethrown.
 */
using System;
using System.IO;
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.CM.Common.Purge;

namespace DatalayerFs.Upgrades
{
    public static class UpgradeCodeReviewFromVersion1ToVersion2
    {
        public static void Upgrade(
            UInt32 orgId,
            RepId repId,
            bool bIsMultiInstance,
            StorageFilePaths storageFilePaths,
            ShareFolder shareFolder)
        {
            string srcPath = storageFilePaths.GetRepositoryReviewsFile(orgId, repId);

            // Only version 1 files are processed; any other version returns immediately.
            if (MemoryMappedStorageFile.GetFileVersion(srcPath) != REVIEW_BASE_FILE_VERSION)
                return;

            string dstPath = srcPath + UPGRADE_SUFFIX;

            if (File.Exists(dstPath))
                File.Delete(dstPath);

            var reviewUserPath = storageFilePaths.GetRepositoryReviewUsersFile(orgId, repId);

            // An existing review users file is deleted and rebuilt from scratch, so its content
            // comes only from the reviews converted here.
            if (File.Exists(reviewUserPath))
                File.Delete(reviewUserPath);

            MemoryMappedStorageFile.Create(dstPath, REVIEW_TARGET_FILE_VERSION);
            // The users file is created directly at its final path; unlike the reviews file, it is
            // never moved into place by a commit.
            MemoryMappedStorageFile.Create(reviewUserPath, REVIEW_USERS_FILE_VERSION);

            try
            {
                var srcReviewFile = MemoryMappedStorageFile.BuildStandard(
                    srcPath,
                    REVIEW_BASE_FILE_VERSION,
                    (int)REVIEW_SOURCE_LENGTH_OF,
                    bIsMultiInstance,
                    shareFolder,
                    null,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                var dstReviewFile = MemoryMappedStorageFile.BuildStandard(
                    dstPath,
                    REVIEW_TARGET_FILE_VERSION,
                    (int)REVIEW_TARGET_LENGTH_OF,
                    false,
                    shareFolder,
                    null,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                // REVIEW_USER_LENGTH_OF is already an int, so unlike the other row sizes it needs
                // no cast.
                var reviewUserFile = MemoryMappedStorageFile.BuildStandard(
                    reviewUserPath,
                    REVIEW_USERS_FILE_VERSION,
                    REVIEW_USER_LENGTH_OF,
                    false,
                    shareFolder,
                    null,
                    Codice.CM.Server.SilentActiveAlertChannel.SilentActiveAlertTopic.Instance);

                UpgradeReviewFile(srcReviewFile, dstReviewFile, reviewUserFile);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Review upgrade for rep {0} failed. Error:{1}{2}{3}",
                    repId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                // Both new files are removed on failure, which leaves the version 1 reviews file
                // as the only state for a retry.
                if (File.Exists(dstPath))
                    File.Delete(dstPath);

                if (File.Exists(reviewUserPath))
                    File.Delete(reviewUserPath);

                throw;
            }
        }

        private static unsafe void UpgradeReviewFile(
            StandardPerfMemoryMappedFile srcReviewFile,
            IMemoryMappedStorageFile dstReviewFile,
            IMemoryMappedStorageFile reviewUserFile)
        {
            long srcReviewSize;
            byte* srcReviewsData = srcReviewFile.AcquireForReplace(out srcReviewSize);

            try
            {
                // For example, 4 source rows give dataSize 4, dstReviewSize 4*56 = 224 and
                // reviewUserSize 4*10 = 40.
                long dataSize = (srcReviewSize - StorageUtils.DATA_ROW_OFFSET) / REVIEW_SOURCE_LENGTH_OF;
                long dstReviewSize = REVIEW_TARGET_LENGTH_OF * dataSize;
                long reviewUserSize = REVIEW_USER_LENGTH_OF * dataSize; // assume all, and resize later

                long dstReviewOffset;
                byte* dstReviewData = dstReviewFile.AcquireAppendPointer(
                    dstReviewSize,
                    out dstReviewOffset);

                try
                {
                    // Declared before the users pointer is acquired so the finally below can read
                    // it; because out passes by reference, a throw inside UpgradeReviews still
                    // leaves the count of rows already written.
                    int reviewUserCount = 0;

                    long reviewUsersOffset;
                    byte* reviewUsersData = reviewUserFile.AcquireAppendPointer(
                        reviewUserSize,
                        out reviewUsersOffset);

                    try
                    {
                        UpgradeReviews(
                            srcReviewsData, srcReviewSize,
                            dstReviewData, dstReviewOffset,
                            reviewUsersData, reviewUsersOffset,
                            out reviewUserCount);
                    }
                    finally
                    {
                        // Passes only the bytes actually written: with 4 reviews of which 1 has an
                        // assignee, 40 bytes were reserved and 10 are passed here.
                        reviewUserFile.ReleaseAppendPointer(
                            reviewUserCount * REVIEW_USER_LENGTH_OF);
                    }
                }
                finally
                {
                    // The reviews destination always receives exactly one row per source row, so
                    // the full reserved size is passed.
                    dstReviewFile.ReleaseAppendPointer(dstReviewSize);
                }

                // Only the reviews file goes through commit-for-replace; the users file is already
                // at its final path.
                srcReviewFile.CommitForReplace(dstReviewFile.FilePath, BASE_SUFFIX);
            }
            catch
            {
                // Rolls back the reviews replacement; the outer catch then deletes the two new
                // files.
                srcReviewFile.RollbackForReplace();
                throw;
            }
        }

        private static unsafe void UpgradeReviews(
            byte* srcReviewsData,
            long srcReviewsLength,

            byte* dstReviewsData,
            long dstReviewsOffset,

            byte* reviewUsersData,
            long reviewUsersOffset,
            out int reviewUsersCount)
        {
            reviewUsersCount = 0;

            long reviewUserPosition = reviewUsersOffset;
            long reviewsPosition = dstReviewsOffset;

            // Steps through whole 62-byte source rows starting past the header and ignores a
            // partial trailing row.
            for (long i = StorageUtils.DATA_ROW_OFFSET; i + REVIEW_SOURCE_LENGTH_OF <= srcReviewsLength; i += REVIEW_SOURCE_LENGTH_OF)
            {
                ReviewRow_Version1 reviewVersion0 = *((ReviewRow_Version1*)(srcReviewsData + i));

                ReviewRow_Version2 reviewVersion1 = ConvertToVersion1(ref reviewVersion0);

                ReviewRow_Version2* reviewVersion1Ptr = (ReviewRow_Version2*)(dstReviewsData + reviewsPosition);
                *reviewVersion1Ptr = reviewVersion1;

                reviewsPosition += REVIEW_TARGET_LENGTH_OF;

                // An AssigneeId of -1 means no user row is written, so reviewUsersCount can be
                // lower than the number of reviews.
                if (reviewVersion0.AssigneeId != -1)
                {
                    // we need to insert a new review user row

                    ReviewUserRow_Version1* reviewUserPtr = (ReviewUserRow_Version1*)(reviewUsersData + reviewUserPosition);
                    *reviewUserPtr = new ReviewUserRow_Version1(reviewVersion0.Id, reviewVersion0.AssigneeId, (byte)0, reviewVersion0.Status);

                    reviewUserPosition += REVIEW_USER_LENGTH_OF;
                    reviewUsersCount++;
                }
            }
        }

        /// <summary>
        /// Despite its name, this produces a version 2 row: AssigneeId is dropped and the two
        /// trailing flags start out false.
        /// </summary>
        static ReviewRow_Version2 ConvertToVersion1(ref ReviewRow_Version1 review)
        {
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

        /// <summary>
        /// Review rows shrink from 62 to 56 bytes, and each user row takes 10 bytes.
        /// </summary>
        const long REVIEW_SOURCE_LENGTH_OF = 62;
        const long REVIEW_TARGET_LENGTH_OF = 56;

        const int REVIEW_USERS_FILE_VERSION = 1;
        const int REVIEW_USER_LENGTH_OF = 10;

        const string UPGRADE_SUFFIX = ".upgrade";
        const string BASE_SUFFIX = ".v1";

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
