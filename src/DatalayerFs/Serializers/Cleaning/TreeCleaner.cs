/*
 * Removes unreferenced trees from a tree data file and its index. Trees are variable length: an
 * int child count followed by that many child rows. The index is filtered first, which yields the
 * old offsets of the kept trees. Each of those trees is then copied back to back, recording where
 * it moved. Last, the new index is rewritten with the new offsets.
 */
using System;
using System.Collections.Generic;
using DatalayerFs.Serializers.Tree;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class TreeCleaner
    {
        public static void CleanTreesFiles(
             IMemoryMappedStorageFile srcTrees,
             IMemoryMappedStorageFile srcTreeIdx,
             IMemoryMappedStorageFile dstTrees,
             IMemoryMappedStorageFile dstTreeIdx,
             ReferencedObjectsCache referencedObjectsCache)
        {
            // Offsets are listed in index order, one per kept index row.
            IList<long> validTreeOffsets = CleanTreesIndex(
                srcTreeIdx, dstTreeIdx, referencedObjectsCache);

            Dictionary<long, long> offsetsMapping = CleanTrees(
                validTreeOffsets, srcTrees, dstTrees);

            // Must follow CleanTrees, because it needs the old-to-new mapping that CleanTrees
            // fills.
            UpdateIndexOffsets(offsetsMapping, dstTreeIdx);
        }

        static unsafe IList<long> CleanTreesIndex(
            IMemoryMappedStorageFile srcTreeIdx,
            IMemoryMappedStorageFile dstTreeIdx,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long readableLength;
            byte* srcPtr = srcTreeIdx.AcquireReadPointer(out readableLength);
            long destLength = readableLength - HeaderRow.HEADER_LENGTH;
            byte* destPtr = dstTreeIdx.AcquireAppendPointer(destLength, out long destRowOffset);

            long acquiredDestLength = 0;

            List<long> validTreeOffsets = new List<long>();
            try
            {
                IdOffsetIndexRow* writePtr = (IdOffsetIndexRow*)
                    ((IntPtr)destPtr + (nint)destRowOffset);

                for (long i = HeaderRow.HEADER_LENGTH;
                     i < readableLength; i += StorageConstants.IDOFFSET_INDEX_ROW_LENGTH)
                {
                    IdOffsetIndexRow row = *(IdOffsetIndexRow*)((IntPtr)srcPtr + (nint)i);

                    // Rows with a negative Id are skipped.
                    if (row.Id < 0)
                        continue;

                    if (!referencedObjectsCache.IsIdReferenced(row.Id))
                        continue;

                    // Each offset is later used as a dictionary key; if two kept index rows share
                    // an offset, Dictionary.Add in CleanTrees throws.
                    validTreeOffsets.Add(row.Offset);
                    writePtr[0] = row;
                    writePtr++;
                    acquiredDestLength += StorageConstants.IDOFFSET_INDEX_ROW_LENGTH;
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcTreeIdx.FilePath);
                acquiredDestLength = 0;
                throw;
            }
            finally
            {
                srcTreeIdx.ReleaseReadPointer();
                dstTreeIdx.ReleaseAppendPointer(acquiredDestLength);
            }

            dstTreeIdx.Truncate(destRowOffset + acquiredDestLength);
            return validTreeOffsets;
        }

        static unsafe Dictionary<long, long> CleanTrees(
            IList<long> validTreeOffsets,
            IMemoryMappedStorageFile srcTrees,
            IMemoryMappedStorageFile dstTrees)
        {
            long readableLength;
            byte* srcPtr = srcTrees.AcquireReadPointer(out readableLength);
            // The source body size is the reservation; the real size is set by the truncate after
            // copying.
            long destLength = readableLength - HeaderRow.HEADER_LENGTH;
            byte* destPtr = dstTrees.AcquireAppendPointer(destLength, out long destRowOffset);

            Dictionary<long, long> offsetsMapping = new Dictionary<long, long>();

            // We need to rewrite the data meanwhile the file gets created.
            // Since alignments aren't supported, we need to keep track of the 
            // relative offset of every entry to know where it will end writing.
            long originalizedDestLength = 0;
            try
            {
                // Moves the pointer to the append position so it can simply advance as bytes are
                // copied.
                destPtr += destRowOffset;

                for (int i = 0; i < validTreeOffsets.Count; i++)
                {
                    long oldTreeOffset = validTreeOffsets[i];
                    byte* srcBasePtr = srcPtr;
                    // New offset = header length + bytes written so far. Example: if the first
                    // tree has 2 children, the second tree maps to HEADER_LENGTH +
                    // CHILD_ITEMS_COUNT_LENGTH + 2 * CHILD_ITEMS_ROW_LENGTH.
                    offsetsMapping.Add(oldTreeOffset, HeaderRow.HEADER_LENGTH + originalizedDestLength);

                    srcBasePtr += oldTreeOffset;

                    // The child count at the tree's start says how many fixed-size child rows
                    // follow.
                    int childItemsCount = *(int*)srcBasePtr;
                    int* pChildItemsCount = (int*)destPtr;
                    *pChildItemsCount = childItemsCount;
                    originalizedDestLength += StorageConstants.CHILD_ITEMS_COUNT_LENGTH;

                    srcBasePtr += StorageConstants.CHILD_ITEMS_COUNT_LENGTH;
                    destPtr += StorageConstants.CHILD_ITEMS_COUNT_LENGTH;

                    for (int j = 0; j < childItemsCount; j++)
                    {
                        ChildItemRow* pDestBaseChildItem = (ChildItemRow*)(destPtr);

                        // Using 'srcBasePtr' as a 'ChildItemRow*' leads to a crash on Unix ARM
                        ChildItemRow srcChildItemRow = *(ChildItemRow*)srcBasePtr;

                        *pDestBaseChildItem = srcChildItemRow;
                        // The running total drives both the next mapped offset and the final
                        // release and truncate.
                        originalizedDestLength += StorageConstants.CHILD_ITEMS_ROW_LENGTH;
                        srcBasePtr += StorageConstants.CHILD_ITEMS_ROW_LENGTH;
                        destPtr += StorageConstants.CHILD_ITEMS_ROW_LENGTH;
                    }
                }
            }
            catch
            {
                mLog.DebugFormat("Could not clean {0}. The file might be corrupt, or " +
                    "the machine could have run out of space.", srcTrees.FilePath);
                // A failed copy releases zero bytes and rethrows.
                originalizedDestLength = 0;
                throw;
            }
            finally
            {
                srcTrees.ReleaseReadPointer();
                dstTrees.ReleaseAppendPointer(originalizedDestLength);
            }

            dstTrees.Truncate(originalizedDestLength + destRowOffset);
            return offsetsMapping;
        }

        /// <summary>
        /// Rewrites the offset field of every row in the destination index; an offset with no
        /// mapping throws, and the edit pointer is still released.
        /// </summary>
        static unsafe void UpdateIndexOffsets(
            IDictionary<long, long> offsetsMapping, IMemoryMappedStorageFile dstTreeIdx)
        {
            long acquiredDestLength;
            byte* mapBasePointer = dstTreeIdx.AcquireEditPointer(out acquiredDestLength);
            try
            {
                for (long i = HeaderRow.HEADER_LENGTH;
                    i < acquiredDestLength; i += StorageConstants.IDOFFSET_INDEX_ROW_LENGTH)
                {
                    // Skipping the ID we went straight to the Offset
                    long* pOldOffset = (long*)(mapBasePointer + i + StorageConstants.ID_LENGTH);

                    long newOffset;
                    if (!offsetsMapping.TryGetValue(*pOldOffset, out newOffset))
                    {
                        throw new Exception(string.Format(
                            "The offset {0} was not found inside the 'tree.idx' " +
                            "mappings dictionary.", *pOldOffset));
                    }

                    *pOldOffset = newOffset;
                }
            }
            finally
            {
                dstTreeIdx.ReleaseEditPointer();
            }
        }

        static Codice.LogWrapper.ILog mLog = Codice.LogWrapper.LogManager.GetLogger("jetcleaner");

    }
}
