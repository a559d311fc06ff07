/*
 * Copies the reviews whose target is still referenced, then the review-user rows of those reviews,
 * then the review titles. CleanReviews must run first. It adds each kept review id to the cache,
 * which CleanReviewUsers checks. It also returns the title offsets in the same order as the rows
 * it wrote, which CleanReviewTitles relies on to pair each title with its row.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class ReviewCleaner
    {
        public static void CleanReviewFiles(
            IMemoryMappedStorageFile srcReviews,
            IMemoryMappedStorageFile srcReviewUsers,
            LockedStorageFile srcTitles,
            IMemoryMappedStorageFile dstReviews,
            IMemoryMappedStorageFile dstReviewUsers,
            LockedStorageFile dstTitles,
            ReferencedObjectsCache referencedObjectsCache)
        {
            // Title offsets come back in destination row order, one per kept review.
            IEnumerable<long> validTitleOffsets = CleanReviews(
                srcReviews, dstReviews, referencedObjectsCache);

            CleanReviewUsers(
                srcReviewUsers, dstReviewUsers, referencedObjectsCache);

            // Runs last because it edits the rows CleanReviews appended to dstReviews.
            CleanReviewTitles(validTitleOffsets, dstReviews, srcTitles, dstTitles);
        }

        static unsafe IEnumerable<long> CleanReviews(
            IMemoryMappedStorageFile srcReviews,
            IMemoryMappedStorageFile dstReviews,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long readableLength;
            byte* srcPtr = srcReviews.AcquireReadPointer(out readableLength);
            long destLength = readableLength - HeaderRow.HEADER_LENGTH;
            // Reserves space for all source rows; the unused tail is trimmed by the truncate
            // below.
            byte* destPtr = dstReviews.AcquireAppendPointer(destLength, out long destRowOffset);

            long acquiredDestLength = 0;

            List<long> titleOffsets = new List<long>();
            try
            {
                ReviewRow* writePtr = (ReviewRow*)
                    ((IntPtr)destPtr + (nint)destRowOffset);

                for (long i = HeaderRow.HEADER_LENGTH;
                     i < readableLength; i += StorageConstants.REVIEW_ROW_LENGTH)
                {
                    ReviewRow row = *(ReviewRow*)((IntPtr)srcPtr + (nint)i);

                    // Rows with a negative Id are skipped and never copied.
                    if (row.Id < 0)
                        continue;

                    // A review survives when its target is either a referenced object id or a
                    // referenced changeset id.
                    if (!referencedObjectsCache.IsIdReferenced(row.TargetId) &&
                        !referencedObjectsCache.IsChangesetIdReferenced(row.TargetId))
                    {
                        continue;
                    }

                    // Registers the kept review so its user rows pass the check in
                    // CleanReviewUsers.
                    referencedObjectsCache.AddReferencedId(row.Id);
                    titleOffsets.Add(row.TitleOffset);

                    writePtr[0] = row;
                    writePtr++;
                    acquiredDestLength += StorageConstants.REVIEW_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcReviews.FilePath);
                // Zeroing means a failed pass commits no rows before the exception propagates.
                acquiredDestLength = 0;
                throw;
            }
            finally
            {
                srcReviews.ReleaseReadPointer();
                dstReviews.ReleaseAppendPointer(acquiredDestLength);
            }

            dstReviews.Truncate(acquiredDestLength + destRowOffset);
            return titleOffsets;
        }

        static unsafe void CleanReviewUsers(
            IMemoryMappedStorageFile srcReviewUsers,
            IMemoryMappedStorageFile dstReviewUsers,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long readableLength;
            byte* srcPtr = srcReviewUsers.AcquireReadPointer(out readableLength);
            long destLength = readableLength - HeaderRow.HEADER_LENGTH;
            byte* destPtr = dstReviewUsers.AcquireAppendPointer(destLength, out long destRowOffset);

            long acquiredDestLength = 0;
            try
            {
                ReviewUserRow* writePtr = (ReviewUserRow*)
                    ((IntPtr)destPtr + (nint)destRowOffset);

                for (long i = HeaderRow.HEADER_LENGTH;
                     i < readableLength; i += StorageConstants.REVIEWUSER_ROW_LENGTH)
                {
                    ReviewUserRow row = *(ReviewUserRow*)((IntPtr)srcPtr + (nint)i);

                    //didn't use ReviewUserRow.Null for performance reasons
                    if (row.ReviewId < 0)
                        continue;

                    // Depends on the ids that CleanReviews added.
                    if (!referencedObjectsCache.IsIdReferenced(row.ReviewId))
                        continue;

                    writePtr[0] = row;
                    writePtr++;
                    acquiredDestLength += StorageConstants.REVIEWUSER_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcReviewUsers.FilePath);
                acquiredDestLength = 0;
                throw;
            }
            finally
            {
                srcReviewUsers.ReleaseReadPointer();
                dstReviewUsers.ReleaseAppendPointer(acquiredDestLength);
            }

            dstReviewUsers.Truncate(acquiredDestLength + destRowOffset);
        }

        static unsafe void CleanReviewTitles(
            IEnumerable<long> validTitleOffsets,
            IMemoryMappedStorageFile dstReviews,
            LockedStorageFile srcTitles,
            LockedStorageFile dstTitles)
        {
            // Reads the titles at the collected source offsets, writes them to the destination
            // titles file, and gets their new offsets back in the same order.
            List<string> referencedTitles = NameReader.ReadNamesList(
                validTitleOffsets, srcTitles);

            List<long> writtenTitleOffsets = NameWriter.Write(
                referencedTitles, dstTitles);

            long acquiredDestLength;
            int i = 0;
            byte* pDestBase = dstReviews.AcquireEditPointer(out acquiredDestLength);
            try
            {
                // Walks the destination reviews from the header and gives the i-th row the i-th
                // new title offset, so the row count and the offset count must match.
                for (long row = HeaderRow.HEADER_LENGTH;
                     row < acquiredDestLength; row += StorageConstants.REVIEW_ROW_LENGTH)
                {
                    long* pTitleOffset = (long*)(pDestBase
                        + row + TITLE_OFFSET_POSITION);

                    *pTitleOffset = writtenTitleOffsets[i++];
                }
            }
            finally
            {
                dstReviews.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Byte position of the title offset field inside a review row.
        /// </summary>
        const int TITLE_OFFSET_POSITION = 40;

        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
