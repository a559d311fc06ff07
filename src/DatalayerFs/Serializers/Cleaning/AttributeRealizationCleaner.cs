/*
 * Compacts the attribute realizations file and the file holding their values. A row is kept only
 * when its Id is not negative and both its AttributeId and SourceObject are already in the
 * referenced-objects cache. The cleaners that fill the cache for attributes and source objects
 * must therefore run first. Kept rows are appended to the destination, their Ids are added to the
 * cache and their value offsets are gathered as dictionary keys. The values are then copied to the
 * destination values file, and every kept row's value offset is replaced through the old-to-new
 * mapping.
 */
using System.Collections.Generic;
using System.Linq;

using Codice.LogWrapper;

namespace DatalayerFs.Serializers.Cleaning
{
    public static class AttributeRealizationCleaner
    {
        public static void CleanAttributeRealizationsFiles(
            IMemoryMappedStorageFile srcRealizations,
            LockedStorageFile srcValues,
            IMemoryMappedStorageFile dstRealizations,
            LockedStorageFile dstValues,
            ReferencedObjectsCache referencedObjectsCache)
        {
            Dictionary<long, long> offsetsMapping = CleanAttributeRealizations(
                srcRealizations, dstRealizations, referencedObjectsCache);

            CleanAttributeRealizationValues(offsetsMapping, dstRealizations, srcValues, dstValues);
        }

        static unsafe Dictionary<long, long> CleanAttributeRealizations(
            IMemoryMappedStorageFile srcRealizations,
            IMemoryMappedStorageFile dstRealizations,
            ReferencedObjectsCache referencedObjectsCache)
        {
            long srcEnd;
            byte* srcData = srcRealizations.AcquireReadPointer(out srcEnd);

            long dstEnd;
            byte* dstData = dstRealizations.AcquireAppendPointer(
                srcEnd - 10, out dstEnd);

            long totalDelta = 0;
            // Keyed by old value offset, so rows that share a value offset share one entry, and
            // that value is copied only once.
            Dictionary<long, long> offsetsMapping = new Dictionary<long, long>();
            try
            {
                AttributeRealizationRow* dstPtr = (AttributeRealizationRow*)(dstData + dstEnd);

                for (long rowPos = 10; rowPos < srcEnd; rowPos += 52)
                {
                    AttributeRealizationRow readRow = *(AttributeRealizationRow*)(srcData + rowPos);

                    // If the Id is valid then it isn't deleted
                    if (readRow.Id < 0)
                        continue;

                    // Deleted attributes affect the realizations but they aren't moved during cleaning.
                    // Attributes could be cleaned although their objects weren't.
                    // If an object was cleaned then the affected attributes should now be cleaned.
                    if (!referencedObjectsCache.IsIdReferenced(readRow.AttributeId))
                        continue;

                    // A row whose source object was not kept is dropped as well, even when its
                    // attribute survived.
                    if (!referencedObjectsCache.IsIdReferenced(readRow.SourceObject))
                        continue;

                    referencedObjectsCache.AddReferencedId(readRow.Id);
                    // -1 is only a placeholder; the values pass fills in the new offset for each
                    // key.
                    offsetsMapping[readRow.ValueOffset] = -1;

                    *dstPtr = readRow;
                    dstPtr++;
                    totalDelta += 52;
                }
            }
            catch
            {
                mLog.DebugFormat(
                    "Could not clean {0}. The file might be corrupt, or the machine " +
                    "could have run out of space.", srcRealizations.FilePath);
                totalDelta = 0;
                throw;
            }
            finally
            {
                srcRealizations.ReleaseReadPointer();
                dstRealizations.ReleaseAppendPointer(totalDelta);
            }

            dstRealizations.Truncate(dstEnd + totalDelta);

            return offsetsMapping;
        }

        static unsafe void CleanAttributeRealizationValues(
            Dictionary<long, long> offsetsMapping,
            IMemoryMappedStorageFile dstRealizations,
            LockedStorageFile srcValues,
            LockedStorageFile dstValues)
        {
            // Taking the keys once fixes a single order, so the i-th key, the i-th value read and
            // the i-th written offset all refer to the same value. For example, keys {40, 0} with
            // values landing at 100 and 112 give the mapping 40→100 and 0→112.
            long[] offsets = offsetsMapping.Keys.ToArray();

            List<string> validNames = DatalayerFs.Serializers.Names.NameReader.ReadNamesList(offsets, srcValues);

            List<long> writtenOffsets = DatalayerFs.Serializers.Names.NameWriter.Write(validNames, dstValues);

            for (int i = 0; i < offsets.Length; i++)
                offsetsMapping[offsets[i]] = writtenOffsets[i];

            long dstEnd;
            byte* edit = dstRealizations.AcquireEditPointer(out dstEnd);
            try
            {
                // Every destination row is looked up in the mapping: the long at byte 44 holds the
                // old value offset and is overwritten in place with the new one.
                for (long rowPos = 10; rowPos < dstEnd; rowPos += 52)
                {
                    long* namedOffsetPtr = (long*)(edit + rowPos + 44);
                    *namedOffsetPtr = offsetsMapping[*namedOffsetPtr];
                }
            }
            finally
            {
                dstRealizations.ReleaseEditPointer();
            }
        }

        static ILog mLog = LogManager.GetLogger("jetcleaner");
    }
}
