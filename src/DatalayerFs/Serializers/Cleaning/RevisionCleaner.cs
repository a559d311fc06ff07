/*
 * Keeps the revisions whose changeset is referenced, registering each kept revision's id and item
 * id in the shared cache, then builds a fresh id-to-offset index from the cleaned revisions file.
 * The index is built from the destination, not the source, so its offsets point at the rows' new
 * positions. The cleaning step must therefore finish, including its truncate, before the index is
 * rebuilt.
 */
using System;

using DatalayerFs.Serializers;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class RevisionCleaner
    {
        public static void CleanRevisionFiles(
            IMemoryMappedStorageFile srcRevisions,
            IMemoryMappedStorageFile dstRevisions,
            IMemoryMappedStorageFile dstIndex,
            ReferencedObjectsCache referencedObjectsCache)
        {
            CleanRevisionsFile(
                srcRevisions, dstRevisions, referencedObjectsCache);

            // Reads dstRevisions after the truncate, so only kept rows are indexed.
            RebuildRevisionsIndex(dstRevisions, dstIndex);
        }

        static unsafe void CleanRevisionsFile(
            IMemoryMappedStorageFile srcRevisions,
            IMemoryMappedStorageFile dstRevisions,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long readableLength;
            byte* srcPtr = srcRevisions.AcquireReadPointer(out readableLength);
            long destLength = readableLength - HeaderRow.HEADER_LENGTH;
            // Reserves space for every source row; the real size is fixed by the truncate.
            byte* destPtr = dstRevisions.AcquireAppendPointer(destLength, out long destRowOffset);

            long acquiredDestLength = 0;
            try
            {
                RevisionRow* writePtr = (RevisionRow*)
                    ((IntPtr)destPtr + (nint)destRowOffset);

                for (long i = HeaderRow.HEADER_LENGTH;
                     i < readableLength; i += StorageConstants.REVISION_ROW_LENGTH)
                {
                    RevisionRow row = *(RevisionRow*)((IntPtr)srcPtr + (nint)i);

                    // Rows with a negative Id are skipped.
                    if (row.Id < 0)
                        continue;

                    // Revisions whose changeset is not referenced are dropped.
                    if(!referencedObjectsCache.IsChangesetIdReferenced(row.ChangesetId))
                        continue;

                    // Both ids go into the shared cache for the cleaners that run afterwards.
                    referencedObjectsCache.AddReferencedId(row.Id);
                    referencedObjectsCache.AddReferencedItemId(row.ItemId);

                    writePtr[0] = row;
                    writePtr++;
                    acquiredDestLength += StorageConstants.REVISION_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcRevisions.FilePath);
                // On failure the append releases zero bytes and the exception propagates.
                acquiredDestLength = 0;
                throw;
            }
            finally
            {
                srcRevisions.ReleaseReadPointer();
                dstRevisions.ReleaseAppendPointer(acquiredDestLength);
            }

            dstRevisions.Truncate(destRowOffset + acquiredDestLength);
        }

        static unsafe void RebuildRevisionsIndex(
            IMemoryMappedStorageFile dstRevisions,
            IMemoryMappedStorageFile dstIndex)
        {
            long readableLength;
            byte* pSourceBase = dstRevisions.AcquireReadPointer(out readableLength);
            // Reserves one index row per revision row in the cleaned file.
            byte* pDestBase = dstIndex.AcquireAppendPointer(
                GetRevisionsRowFromReadableLength(readableLength) * StorageConstants.IDOFFSET_INDEX_ROW_LENGTH, out long writeOffset);

            long acquiredDestLength = 0;
            try
            {
                IdOffsetIndexRow idx = IdOffsetIndexRow.Empty;
                IdOffsetIndexRow* pDestWriter = (IdOffsetIndexRow*)(pDestBase + writeOffset);
                // One index entry is written per revision row, in file order, recording the row's
                // byte offset.
                for (long row = HeaderRow.HEADER_LENGTH;
                     row < readableLength; row += StorageConstants.REVISION_ROW_LENGTH)
                {
                    RevisionRow src = *(RevisionRow*)(pSourceBase + row);
                    idx.Id = src.Id;
                    idx.Offset = row; //this assumes the row starts at the beginning of the table
                    *pDestWriter = idx;

                    pDestWriter++;
                    acquiredDestLength += StorageConstants.IDOFFSET_INDEX_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.Debug("Could not rebuild 'revisions.idx'. The data file might be corrupt, or " +
                    "the machine could have run out of space.");
                // Nothing is committed to the index if the rebuild fails.
                acquiredDestLength = 0;
                throw;
            }
            finally
            {
                dstRevisions.ReleaseReadPointer();
                dstIndex.ReleaseAppendPointer(acquiredDestLength);
            }

            dstIndex.Truncate(writeOffset + acquiredDestLength);
        }

        /// <summary>
        /// Example: a file holding the header plus 3 rows gives 3; integer division ignores any
        /// partial trailing row.
        /// </summary>
        static int GetRevisionsRowFromReadableLength(long readableLength)
        {
            readableLength = readableLength - HeaderRow.HEADER_LENGTH;

            return (int)(readableLength / StorageConstants.REVISION_ROW_LENGTH);
        }

        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");
    }
}
