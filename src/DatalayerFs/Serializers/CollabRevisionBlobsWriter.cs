/*
 * Frees collab revision slots. It walks the same layout of 4-byte ids from offset 10 under an edit
 * pointer and overwrites with -1 each slot whose id is in the given set, so the reader then skips
 * those slots.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    internal static class CollabRevisionBlobsWriter
    {
        internal static unsafe void RemoveRevisionsStoredOnCollab(
            IMemoryMappedStorageFile file,
            HashSet<int> ids)
        {
            long fileChunkLength;
            byte* pFileChunk = file.AcquireEditPointer(out fileChunkLength);

            try
            {
                for (long offset = 10; offset < fileChunkLength; offset += sizeof(int))
                {
                    int currentRevisionId = *(int*)(pFileChunk + offset);

                    // Slots whose id is not in the set keep their value. The edit pointer is
                    // released in finally even if the loop throws.
                    if (!ids.Contains(currentRevisionId))
                        continue;

                    int* pCollabRevisionId = (int*)(pFileChunk + offset);
                    *pCollabRevisionId = -1;
                }
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }
    }
}
