using System.Collections.Generic;
using System.Linq;

using DatalayerFs.Serializers;

namespace DatalayerFs.OrganizationMoving.Serializers
{
    /// <summary>
    /// Compares two copies of a blob index file (the one saved for an organization move and the
    /// current one) to find the entries that stand in only one of them.
    /// </summary>
    internal static class BlobInRemoteStorageReader
    {
        /// <summary>
        /// Matching entries of the new file whose object and segment had no matching entry in the
        /// old one.
        /// </summary>
        internal static List<BlobIndex> ReadNew(
            IFindCondition<BlobIndex> condition,
            IMemoryMappedStorageFile oldFile,
            IMemoryMappedStorageFile newFile)
        {
            return ReadMissing(condition, newFile, oldFile);
        }

        /// <summary>
        /// Matching entries of the old file whose object and segment have no matching entry in
        /// the new one.
        /// </summary>
        internal static List<BlobIndex> ReadDeleted(
            IFindCondition<BlobIndex> condition,
            IMemoryMappedStorageFile oldFile,
            IMemoryMappedStorageFile newFile)
        {
            return ReadMissing(condition, oldFile, newFile);
        }

        static List<BlobIndex> ReadMissing(
            IFindCondition<BlobIndex> condition,
            IMemoryMappedStorageFile file,
            IMemoryMappedStorageFile otherFile)
        {
            HashSet<(int, long)> otherEntries = new HashSet<(int, long)>(
                RowFile<BlobIndex>.Read(condition, otherFile, IsLive)
                    .Select(e => (e.ObjectId, e.Segment)));

            return RowFile<BlobIndex>.Read(condition, file, IsLive)
                .Where(e => !otherEntries.Contains((e.ObjectId, e.Segment)))
                .ToList();
        }

        internal static bool IsLive(ref BlobIndex entry)
        {
            return entry.ObjectId != -1;
        }
    }
}
