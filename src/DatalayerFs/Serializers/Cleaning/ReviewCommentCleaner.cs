/*
 * Keeps the review comments whose review and revision are both still referenced, then copies their
 * location specs and rewrites the copied comments to the specs' new offsets. Comment rows must be
 * written first, because the spec step edits them in the order they were appended.
 */
using System;
using System.Collections.Generic;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class ReviewCommentCleaner
    {
        public static void CleanReviewCommentsFiles(
            IMemoryMappedStorageFile srcComments,
            LockedStorageFile srcSpecs,
            IMemoryMappedStorageFile dstComments,
            LockedStorageFile dstSpecs,
            ReferencedObjectsCache referencesObjectsCache)
        {
            // Spec offsets come back in the same order as the kept comment rows.
            IEnumerable<long> validSpecOffsets = CleanReviewComments(
                srcComments, dstComments, referencesObjectsCache);

            CleanReviewCommentSpecs(validSpecOffsets, dstComments, srcSpecs, dstSpecs);
        }

        static unsafe IEnumerable<long> CleanReviewComments(
            IMemoryMappedStorageFile srcComments,
            IMemoryMappedStorageFile dstComments,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long readableLength;
            byte* srcPtr = srcComments.AcquireReadPointer(out readableLength);
            long destLength = readableLength - HeaderRow.HEADER_LENGTH;
            byte* destPtr = dstComments.AcquireAppendPointer(destLength, out long destRowOffset);

            long acquiredDestLength = 0;

            List<long> specOffsets = new List<long>();
            try
            {
                ReviewCommentRow* writePtr = (ReviewCommentRow*)
                    ((IntPtr)destPtr + (nint)destRowOffset);

                for (long i = HeaderRow.HEADER_LENGTH;
                     i < readableLength; i += StorageConstants.REVIEWCOMMENT_ROW_LENGTH)
                {
                    ReviewCommentRow row = *(ReviewCommentRow*)((IntPtr)srcPtr + (nint)i);

                    // Rows with a negative Id are skipped.
                    if (row.Id < 0)
                        continue;

                    // Unlike reviews, a comment needs both its review and its revision to be
                    // referenced; if either one is missing, the comment is dropped.
                    if (!referencedObjectsCache.IsIdReferenced(row.ReviewId) ||
                        !referencedObjectsCache.IsIdReferenced(row.RevisionId))
                    {
                        continue;
                    }

                    // Registers the kept comment's own id in the shared cache.
                    referencedObjectsCache.AddReferencedId(row.Id);
                    // One spec offset per kept row, in write order, which CleanReviewCommentSpecs
                    // relies on.
                    specOffsets.Add(row.LocationSpecOffset);

                    writePtr[0] = row;
                    writePtr++;
                    acquiredDestLength += StorageConstants.REVIEWCOMMENT_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcComments.FilePath);
                // Releases nothing on failure and rethrows.
                acquiredDestLength = 0;
                throw;
            }
            finally
            {
                srcComments.ReleaseReadPointer();
                dstComments.ReleaseAppendPointer(acquiredDestLength);
            }

            // Trims the reservation down to the rows actually kept.
            dstComments.Truncate(acquiredDestLength + destRowOffset);
            return specOffsets;
        }

        static unsafe void CleanReviewCommentSpecs(
            IEnumerable<long> validSpecOffsets,
            IMemoryMappedStorageFile dstComments,
            LockedStorageFile srcSpecs,
            LockedStorageFile dstSpecs)
        {
            // Specs are read from the source file and rewritten to the destination file; the
            // returned offsets follow the input order.
            List<string> referencedSpecs = NameReader.ReadNamesList(
                validSpecOffsets, srcSpecs);

            List<long> writtenSpecOffsets = NameWriter.Write(
                referencedSpecs, dstSpecs);

            long acquiredDestLength;
            int i = 0;
            byte* pDestBase = dstComments.AcquireEditPointer(out acquiredDestLength);
            try
            {
                // The i-th destination comment row gets the i-th new spec offset.
                for (long row = HeaderRow.HEADER_LENGTH;
                     row < acquiredDestLength; row += StorageConstants.REVIEWCOMMENT_ROW_LENGTH)
                {
                    long* pSpecOffset = (long*)(pDestBase
                        + row + LOCATION_SPEC_OFFSET_POSITION);

                    *pSpecOffset = writtenSpecOffsets[i++];
                }
            }
            finally
            {
                dstComments.ReleaseEditPointer();
            }
        }

        /// <summary>
        /// Byte position of the location spec offset field inside a comment row.
        /// </summary>
        const int LOCATION_SPEC_OFFSET_POSITION = 40;

        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
