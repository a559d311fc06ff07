/*
 * Maintains the revision-id file that GitLfsRevisionReader scans. Write appends fixed-size int
 * entries after the current end. Remove never shrinks the file; it overwrites matching entries
 * with a -1 marker that the reader skips.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs.Serializers.Workspaces.GitConnection
{
    internal static class GitLfsRevisionWriter
    {
        const int HEADER_SIZE = 10;
        const int REV_ID_LENGTH = 4;
        const int REMOVED_REV_ID = -1;

        internal static unsafe void Write(
            List<int> revIds,
            IMemoryMappedStorageFile file)
        {
            // This is the number of bytes reserved for appending. For example, three ids reserve
            // 12 bytes.
            int size = revIds.Count * REV_ID_LENGTH;

            long fileLength;
            byte* pointer = file.AcquireAppendPointer(size, out fileLength);

            try
            {
                foreach (int revId in revIds)
                {
                    // The old length doubles as the write offset, so the first id lands right
                    // after the existing data and each later id follows 4 bytes on.
                    int* pRevIdEntry = (int*)(pointer + fileLength);
                    *pRevIdEntry = revId;
                    fileLength += REV_ID_LENGTH;
                }
            }
            catch
            {
                // Zeroing size makes the release report nothing appended, so a partial write is
                // not counted as file content.
                size = 0;
                throw;
            }
            finally
            {
                file.ReleaseAppendPointer(size);
            }
        }

        internal static unsafe void Remove(
            HashSet<int> revIds,
            IMemoryMappedStorageFile file)
        {
            long fileLength;
            byte* pointer = file.AcquireEditPointer(out fileLength);

            try
            {
                // The scan uses the same header skip and stride as the reader, so it visits every
                // entry slot.
                for (long offset = HEADER_SIZE; offset < fileLength; offset += REV_ID_LENGTH)
                {
                    int revId = *(int*)(pointer + offset);

                    if (!revIds.Contains(revId))
                        continue;

                    // Overwriting with the marker keeps entry offsets stable. Removed slots still
                    // take up space and are visited by later scans.
                    int* pRevIdEntry = (int*)(pointer + offset);
                    *pRevIdEntry = REMOVED_REV_ID;
                }
            }
            finally
            {
                file.ReleaseEditPointer();
            }
        }
    }
}
