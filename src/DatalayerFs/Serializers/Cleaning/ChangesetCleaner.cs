/*
 * Compacts the changesets file by copying each 53-byte row whose Id is not negative into the
 * destination and dropping the rest. Every kept row registers both its Id and its ChangesetId in
 * the referenced-objects cache, which later cleaners read. On failure nothing is appended, and the
 * destination is truncated to the kept rows only on success.
 */
using Codice.LogWrapper;

namespace DatalayerFs.Serializers.Cleaning
{
    public class ChangesetCleaner
    {
        public static unsafe void CleanChangesetsFile(
            IMemoryMappedStorageFile srcChangesets,
            IMemoryMappedStorageFile dstChangesets,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcEnd;
            byte* srcData = srcChangesets.AcquireReadPointer(out srcEnd);

            long dstEnd;
            byte* dstData = dstChangesets.AcquireAppendPointer(
                srcEnd - 10, out dstEnd);

            long totalDelta = 0;
            try
            {
                ChangesetRow* dstPtr = (ChangesetRow*)(dstData + dstEnd);

                for (long rowPos = 10; rowPos < srcEnd; rowPos += 53)
                {
                    ChangesetRow readRow = *(ChangesetRow*)(srcData + rowPos);

                    // If the Id is valid then it isn't deleted
                    if (readRow.Id < 0)
                        continue;

                    referencedObjectsCache.AddReferencedId(readRow.Id);
                    // Changeset ids are recorded separately from object ids, through
                    // AddReferencedCsetId.
                    referencedObjectsCache.AddReferencedCsetId(readRow.ChangesetId);
                    *dstPtr = readRow;
                    dstPtr++;
                    totalDelta += 53;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine " +
                    "could have run out of space.", srcChangesets.FilePath);
                // A zero delta makes the release in finally commit nothing from the failed copy.
                totalDelta = 0;
                throw;
            }
            finally
            {
                srcChangesets.ReleaseReadPointer();
                dstChangesets.ReleaseAppendPointer(totalDelta);
            }

            dstChangesets.Truncate(dstEnd + totalDelta);
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
