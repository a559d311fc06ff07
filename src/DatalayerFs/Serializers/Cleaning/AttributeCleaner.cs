/*
 * Compacts an attributes file and its names file in two passes. The first pass copies each 44-byte
 * row whose Id is not negative into the destination. It also records the row's Id in the
 * referenced-objects cache and collects the row's name offset in row order. The second pass reads
 * those names from the source names file and appends them to the destination names file. It then
 * rewrites each copied row's name offset to where its name now lies, which works only because the
 * destination rows and the collected offsets share one order.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class AttributeCleaner
    {
        public static void CleanAttributesFiles(
            IMemoryMappedStorageFile srcAttrs,
            LockedStorageFile srcNames,
            IMemoryMappedStorageFile dstAttrs,
            LockedStorageFile dstNames,
            ReferencedObjectsCache referencedObjectsCache)
        {
            // Must finish before the names pass, which edits the rows this call has already
            // written to the destination.
            IEnumerable<long> validOffsets = CleanAttributes(
                srcAttrs, dstAttrs, referencedObjectsCache);

            CleanAttributesNames(validOffsets, dstAttrs, srcNames, dstNames);
        }

        static unsafe IEnumerable<long> CleanAttributes(
            IMemoryMappedStorageFile srcAttrs,
            IMemoryMappedStorageFile dstAttrs,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcEnd;
            byte* srcData = srcAttrs.AcquireReadPointer(out srcEnd);

            long dstEnd;

            byte* dstData = dstAttrs.AcquireAppendPointer(
                srcEnd - 10, out dstEnd);

            long totalDelta = 0;
            List<long> validOffsets = new List<long>();
            try
            {
                AttributeRow* dstPtr = (AttributeRow*)(dstData + dstEnd);

                for (long rowPos = 10; rowPos < srcEnd; rowPos += 44)
                {
                    AttributeRow readRow = *(AttributeRow*)(srcData + rowPos);

                    // If the Id is valid then it isn't deleted
                    if (readRow.Id < 0)
                        continue;

                    // Marks the attribute as alive, so the realization cleaner, which checks
                    // AttributeId against the cache, keeps rows that point to it.
                    referencedObjectsCache.AddReferencedId(readRow.Id);
                    validOffsets.Add(readRow.NameOffset);

                    *dstPtr = readRow;
                    dstPtr++;
                    totalDelta += 44;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine " +
                    "could have run out of space.", srcAttrs.FilePath);
                totalDelta = 0;
                throw;
            }
            finally
            {
                srcAttrs.ReleaseReadPointer();
                dstAttrs.ReleaseAppendPointer(totalDelta);
            }

            dstAttrs.Truncate(dstEnd + totalDelta);

            return validOffsets;
        }

        static unsafe void CleanAttributesNames(
            IEnumerable<long> validOffsets,
            IMemoryMappedStorageFile dstAttrs,
            LockedStorageFile srcNames,
            LockedStorageFile dstNames)
        {
            // Offsets of -1 come back as empty strings, and the writer then appends them like any
            // other name.
            List<string> validNames = DatalayerFs.Serializers.Names.NameReader.ReadNamesList(validOffsets, srcNames);

            List<long> offsets = DatalayerFs.Serializers.Names.NameWriter.Write(validNames, dstNames);

            long dstEnd;
            int offsetsIndex = 0;
            byte* edit = dstAttrs.AcquireEditPointer(out dstEnd);
            try
            {
                // Walks the destination rows in order and pairs the i-th row with the i-th written
                // offset; the long at byte 36 of each row receives the new name offset.
                for (long rowPos = 10; rowPos < dstEnd; rowPos += 44)
                {
                    long* namedOffsetPtr = (long*)(edit + rowPos + 36);
                    *namedOffsetPtr = offsets[offsetsIndex++];
                }
            }
            finally
            {
                dstAttrs.ReleaseEditPointer();
            }
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
