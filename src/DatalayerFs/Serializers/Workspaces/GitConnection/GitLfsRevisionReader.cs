/*
 * Collects every live revision id from a memory-mapped file. The file has a fixed header followed
 * by 4-byte int entries, which GitLfsRevisionWriter appends and tombstones.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers.Workspaces.GitConnection
{
    internal static class GitLfsRevisionReader
    {
        const int HEADER_SIZE = 10;
        const int REV_ID_LENGTH = 4;
        const int REMOVED_REV_ID = -1;

        internal static unsafe HashSet<int> ReadAll(IMemoryMappedStorageFile file)
        {
            HashSet<int> result = new HashSet<int>();

            long fileLength;
            byte* pointer = file.AcquireReadPointer(out fileLength);

            try
            {
                // The first 10 bytes are header, so the scan starts there and steps one entry at a
                // time up to the reported length.
                for (long offset = HEADER_SIZE; offset < fileLength; offset += REV_ID_LENGTH)
                {
                    int revId = *(int*)(pointer + offset);

                    // Entries set to -1 were removed in place by GitLfsRevisionWriter.Remove.
                    // Repeated ids collapse into one set member.
                    if (revId != REMOVED_REV_ID)
                        result.Add(revId);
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
