/*
 * Compacts the branches file and its names file. It copies 52-byte rows whose Id is not negative
 * to the destination, marks their Ids as referenced in the shared cache and moves their names to
 * the destination names file. It runs in two passes, rows first and names second. The names pass
 * pairs destination rows with the collected name offsets by position, so both must keep the same
 * order.
 */
using System.Collections.Generic;

using Codice.LogWrapper;

using DatalayerFs.Serializers.Names;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class BranchCleaner
    {
        public static void CleanBranchesFiles(
            IMemoryMappedStorageFile srcBranches,
            LockedStorageFile srcNames,
            IMemoryMappedStorageFile dstBranches,
            LockedStorageFile dstNames,
            ReferencedObjectsCache referencedObjectsCache)
        {
            // Returns the name offsets of the kept rows in the order in which they were copied.
            IEnumerable<long> validNameOffsets = CleanBranches(
                srcBranches, dstBranches, referencedObjectsCache);

            CleanBranchNames(validNameOffsets, dstBranches, srcNames, dstNames);
        }

        static unsafe IEnumerable<long> CleanBranches(
            IMemoryMappedStorageFile srcBranches,
            IMemoryMappedStorageFile dstBranches,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcEnd;
            byte* srcData = srcBranches.AcquireReadPointer(out srcEnd);

            long dstEnd;
            byte* dstData = dstBranches.AcquireAppendPointer(
                srcEnd - 10, out dstEnd);

            long totalDelta = 0;
            List<long> validNameOffsets = new List<long>();
            try
            {
                BranchRow* dstPtr = (BranchRow*)(dstData + dstEnd);

                // For example, three source rows with Ids 3, -4 and 9 leave two 52-byte rows in
                // the destination and totalDelta at 104.
                for (long rowPos = 10; rowPos < srcEnd; rowPos += 52)
                {
                    BranchRow readRow = *(BranchRow*)(srcData + rowPos);

                    // If the Id is valid then it isn't deleted
                    if (readRow.Id < 0)
                        continue;

                    // Lets cleaners that run afterwards, such as the realization cleaner checking
                    // SourceObject, treat this branch as alive.
                    referencedObjectsCache.AddReferencedId(readRow.Id);
                    validNameOffsets.Add(readRow.NameOffset);

                    *dstPtr = readRow;
                    dstPtr++;
                    totalDelta += 52;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine " +
                    "could have run out of space.", srcBranches.FilePath);
                totalDelta = 0;
                throw;
            }
            finally
            {
                srcBranches.ReleaseReadPointer();
                dstBranches.ReleaseAppendPointer(totalDelta);
            }

            dstBranches.Truncate(dstEnd + totalDelta);

            return validNameOffsets;
        }

        static unsafe void CleanBranchNames(
            IEnumerable<long> validNameOffsets,
            IMemoryMappedStorageFile dstBranches,
            LockedStorageFile srcNames,
            LockedStorageFile dstNames)
        {
            List<string> validNames = NameReader.ReadNamesList(validNameOffsets, srcNames);

            List<long> offsets = NameWriter.Write(validNames, dstNames);

            long dstEnd;
            int offsetsIndex = 0;
            byte* edit = dstBranches.AcquireEditPointer(out dstEnd);
            try
            {
                // The long at byte 36 of each 52-byte row is the name offset; it is replaced by
                // the offset the name received in the destination names file.
                for (long rowPos = 10; rowPos < dstEnd; rowPos += 52)
                {
                    long* namedOffsetPtr = (long*)(edit + rowPos + 36);
                    *namedOffsetPtr = offsets[offsetsIndex++];
                }
            }
            finally
            {
                dstBranches.ReleaseEditPointer();
            }
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
