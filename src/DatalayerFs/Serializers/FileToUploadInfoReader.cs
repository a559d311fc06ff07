/*
 * Reads the rows of uploads in segments from a data file. Rows whose NewRevisionId is -1 mark
 * deleted uploads, and IsLive makes RowFile skip them on every read.
 */
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads FileToUploadInfoRow rows. A deleted row keeps its place with a NewRevisionId of -1.
    /// </summary>
    internal static class FileToUploadInfoReader
    {
        internal static List<FileToUploadInfoRow> ReadAll(
            IFindCondition<FileToUploadInfoRow> condition, IMemoryMappedStorageFile file)
        {
            // With no file there are no uploads, so an empty list is returned and nothing is read.
            if (file == null)
                return new List<FileToUploadInfoRow>();

            return RowFile<FileToUploadInfoRow>.Read(condition, file, IsLive);
        }

        internal static FileToUploadInfoRow ReadFirst(
            IFindCondition<FileToUploadInfoRow> condition, IMemoryMappedStorageFile file)
        {
            // When no live row matches, FileToUploadInfoRow.Empty is returned, and callers test
            // for it with IsEmpty.
            return RowFile<FileToUploadInfoRow>.ReadFirst(condition, file, IsLive, FileToUploadInfoRow.Empty);
        }

        internal static bool IsLive(ref FileToUploadInfoRow row)
        {
            return !FileToUploadInfoRow.IsEmpty(ref row);
        }
    }
}
