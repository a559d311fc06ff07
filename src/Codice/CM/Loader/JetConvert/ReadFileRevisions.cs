/*
 * Scans a memory-mapped revisions file row by row and collects the ids of file revisions, skipping
 * directory rows. The mapping is pinned with AcquireReadPointer and released in a finally block,
 * and each row is copied by value before use. ReadNonEmptyFileRevisionsIds additionally drops rows
 * with negative ids or sizes of zero or less, which is the set used to pick blobs for upload.
 */
using System;
using System.Collections.Generic;

using DatalayerFs;
using DatalayerFs.Serializers;

namespace Codice.CM.Loader.JetConvert
{
    internal static class ReadFileRevisions
    {
        unsafe internal static HashSet<int> ReadNonEmptyFileRevisionsIds(IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte* fileMapPtr = file.AcquireReadPointer(out fileSize);

            try
            {
                HashSet<int> result = new HashSet<int>();
                // Rows start after the first 10 bytes and are REVISION_ROW_SIZE bytes apart;
                // duplicate ids collapse in the HashSet.
                for (int i = 10; i < fileSize; i += REVISION_ROW_SIZE)
                {
                    RevisionRow row = *((RevisionRow*)(fileMapPtr + i));
                    if (row.Id < 0)
                        continue;
                    
                    // Revisions with no content are skipped, so their blob index rows are never
                    // looked up.
                    if (row.Size <= 0)
                        continue;

                    if (row.Type == DIR_TYPE)
                        continue;

                    result.Add(row.Id);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }


        /// <summary>
        /// Unlike ReadNonEmptyFileRevisionsIds, keeps negative ids and empty revisions; only
        /// directory rows are skipped.
        /// </summary>
        unsafe internal static HashSet<int> ReadFileRevisionIds(IMemoryMappedStorageFile file)
        {
            long fileSize;
            byte* fileMapPtr = file.AcquireReadPointer(out fileSize);

            try
            {
                HashSet<int> result = new HashSet<int>();
                for (int i = 10; i < fileSize; i += REVISION_ROW_SIZE)
                {
                    RevisionRow row = *((RevisionRow*)(fileMapPtr + i));
                    if (row.Type == DIR_TYPE)
                        continue;

                    result.Add(row.Id);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        const byte DIR_TYPE = 0;
        const int REVISION_ROW_SIZE = 74;
    }
}
