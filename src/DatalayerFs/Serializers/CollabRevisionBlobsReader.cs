/*
 * Reads a memory-mapped storage file as a run of 4-byte int revision ids that starts at byte
 * offset 10. A slot holding -1 is empty. IsEmpty reports whether every slot is -1. ReadAll
 * collects the ids that are not -1. Both methods acquire a read pointer and release it in finally,
 * so the pointer is released even when a read throws.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    internal static class CollabRevisionBlobsReader
    {
        internal static unsafe bool IsEmpty(IMemoryMappedStorageFile file)
        {
            long fileChunkLength;
            byte* pFileChunk = file.AcquireReadPointer(out fileChunkLength);

            try
            {
                for (long offset = 10; offset < fileChunkLength; offset += sizeof(int))
                {
                    int collabRevId = *(int*)(pFileChunk + offset);

                    // IsEmpty returns false at the first slot that is not -1. A file with no slots
                    // past offset 10 counts as empty.
                    if (collabRevId != -1)
                        return false;
                }

                return true;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }

        internal static unsafe HashSet<int> ReadAll(IMemoryMappedStorageFile file)
        {
            HashSet<int> result = new HashSet<int>();

            long fileChunkLength;
            byte* pFileChunk = file.AcquireReadPointer(out fileChunkLength);

            try
            {
                for (long offset = 10; offset < fileChunkLength; offset += sizeof(int))
                {
                    int currentRevisionId = *(int*)(pFileChunk + offset);
                    // The HashSet drops duplicates, so an id stored in several slots appears only
                    // once in the result.
                    if (currentRevisionId != -1)
                        result.Add(currentRevisionId);
                }

                return result;
            }
            finally
            {
                file.ReleaseReadPointer();
            }
        }
    }
}
