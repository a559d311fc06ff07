/*
 * Compacts two fixed-row storage files by copying every row whose Id is not negative from a source
 * file into a destination file and dropping the others. Both methods follow the same sequence.
 * They take a read pointer on the source, reserve append space in the destination and copy the
 * kept rows. They then release both pointers and truncate the destination to the bytes actually
 * written. Neither method touches the referenced-objects cache.
 */
using Codice.LogWrapper;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class AclCleaner
    {
        public static unsafe void CleanAclEntriesFile(
            IMemoryMappedStorageFile srcAcls,
            IMemoryMappedStorageFile dstAcls)
        {
            long srcEnd;
            byte* srcData = srcAcls.AcquireReadPointer(out srcEnd);

            long dstEnd;
            // Reserves room for every source row (all bytes after the first 10), which is the most
            // the copy can need; dstEnd is where the appended rows begin.
            byte* dstData = dstAcls.AcquireAppendPointer(
                srcEnd - 10, out dstEnd);

            long totalDelta = 0;
            try
            {
                AclEntryRow* dstPtr = (AclEntryRow*)(dstData + dstEnd);

                // Rows are 28 bytes and start at byte 10. For example, srcEnd 94 holds three rows;
                // with Ids 5, -1 and 7, two rows are copied and totalDelta ends at 56.
                for (long rowPos = 10; rowPos < srcEnd; rowPos += 28)
                {
                    AclEntryRow readRow = *(AclEntryRow*)(srcData + rowPos);

                    // If the Id is valid then it isn't deleted
                    if (readRow.Id < 0)
                        continue;

                    *dstPtr = readRow;
                    dstPtr++;
                    totalDelta += 28;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine " +
                    "could have run out of space.", srcAcls.FilePath);
                // Zeroing the delta makes the release in finally commit nothing from a failed copy
                // before the exception propagates.
                totalDelta = 0;
                throw;
            }
            finally
            {
                srcAcls.ReleaseReadPointer();
                // Commits only the totalDelta bytes that were really filled with kept rows.
                dstAcls.ReleaseAppendPointer(totalDelta);
            }

            // Makes the destination end right after the last copied row; this line is not reached
            // when the copy threw.
            dstAcls.Truncate(dstEnd + totalDelta);
        }

        /// <summary>
        /// Runs the same copy-and-compact sequence on the inheritance file, whose rows are 12
        /// bytes.
        /// </summary>
        public static unsafe void CleanAclInheritanceEntriesFile(
            IMemoryMappedStorageFile srcAclInher,
            IMemoryMappedStorageFile dstAclInher)
        {
            long poolEnd;
            byte* pool = srcAclInher.AcquireReadPointer(out poolEnd);

            long appendEnd;
            byte* appendPool = dstAclInher.AcquireAppendPointer(
                poolEnd - 10, out appendEnd);

            long totalDelta = 0;
            try
            {
                AclInheritanceEntryRow* appendPtr = (AclInheritanceEntryRow*)(appendPool + appendEnd);

                // Same scheme with 12-byte rows, deleted when Id is negative.
                for (long rowPos = 10; rowPos < poolEnd; rowPos += 12)
                {
                    AclInheritanceEntryRow readRow = *(AclInheritanceEntryRow*)(pool + rowPos);

                    if (readRow.Id < 0)
                        continue;

                    *appendPtr = readRow;
                    appendPtr++;
                    totalDelta += 12;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine " +
                    "could have run out of space.", srcAclInher.FilePath);
                totalDelta = 0;
                throw;
            }
            finally
            {
                srcAclInher.ReleaseReadPointer();
                dstAclInher.ReleaseAppendPointer(totalDelta);
            }

            dstAclInher.Truncate(appendEnd + totalDelta);
        }

        /// <summary>
        /// Shared logger, used only to report a failed clean before the exception is rethrown.
        /// </summary>
        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
