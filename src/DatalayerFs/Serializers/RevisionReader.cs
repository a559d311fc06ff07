using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Reads RevisionRow rows from a revisions data file. A deleted row keeps its place with an Id
    /// of -1. The revisions index file holds an IdOffsetIndexRow per revision.
    /// </summary>
    internal static class RevisionReader
    {
        internal static List<RevisionRow> Read(IFindCondition<RevisionRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<RevisionRow>.Read(condition, file, IsLive);
        }

        internal static List<RevisionRow> ReadAll(IMemoryMappedStorageFile file)
        {
            return Read(null, file);
        }

        internal static RevisionRow ReadFirst(IFindCondition<RevisionRow> condition, IMemoryMappedStorageFile file)
        {
            return RowFile<RevisionRow>.ReadFirst(condition, file, IsLive, RevisionRow.Empty);
        }

        /// <summary>
        /// Reads the rows at the given data offsets, keeping their order; an offset of -1 (or a
        /// deleted row) gives RevisionRow.Empty at its position.
        /// </summary>
        internal static RevisionRow[] ReadFromIndexes(IList<long> offsets, IMemoryMappedStorageFile file)
        {
            RevisionRow[] result = new RevisionRow[offsets.Count];

            for (int i = 0; i < offsets.Count; i++)
            {
                if (offsets[i] < 0)
                {
                    result[i] = RevisionRow.Empty;
                    continue;
                }

                RevisionRow row = RowFile<RevisionRow>.ReadAt(offsets[i], file);
                result[i] = IsLive(ref row) ? row : RevisionRow.Empty;
            }

            return result;
        }

        /// <summary>
        /// The row at one data offset; -1 or a deleted row gives RevisionRow.Empty.
        /// </summary>
        internal static RevisionRow ReadFromIndex(long offset, IMemoryMappedStorageFile file)
        {
            return ReadFromIndexes(new long[] { offset }, file)[0];
        }

        /// <summary>
        /// Offsets, inside the revisions index file, of the entries of the given revisions.
        /// </summary>
        internal static List<long> ReadIndexOffsets(HashSet<int> revIds, IMemoryMappedStorageFile indexFile)
        {
            return IdOffsetIndexReader.FindIdOffsetEntryOffsets(revIds, indexFile);
        }

        /// <summary>
        /// Offsets, inside the revisions data file, of the rows of the given revisions.
        /// </summary>
        internal static List<long> ReadRevisionOffsetsByObjectId(HashSet<int> revIds, IMemoryMappedStorageFile file)
        {
            return RowFile<RevisionRow>.ReadWithOffsets(null, file, IsLive)
                .Where(r => revIds.Contains(r.Row.Id))
                .Select(r => r.Offset)
                .ToList();
        }

        /// <summary>
        /// Matching rows of the old file whose id is no longer in the new one.
        /// </summary>
        internal static List<RevisionRow> ReadDeleted(
            IFindCondition<RevisionRow> condition,
            IMemoryMappedStorageFile oldFile,
            IMemoryMappedStorageFile newFile)
        {
            return ReadMissing(condition, oldFile, newFile);
        }

        /// <summary>
        /// Matching rows of the new file whose id was not in the old one.
        /// </summary>
        internal static List<RevisionRow> ReadNew(
            IFindCondition<RevisionRow> condition,
            IMemoryMappedStorageFile oldFile,
            IMemoryMappedStorageFile newFile)
        {
            return ReadMissing(condition, newFile, oldFile);
        }

        static List<RevisionRow> ReadMissing(
            IFindCondition<RevisionRow> condition,
            IMemoryMappedStorageFile file,
            IMemoryMappedStorageFile otherFile)
        {
            HashSet<int> otherIds = new HashSet<int>(
                ReadAll(otherFile).Select(r => r.Id));

            return Read(condition, file).Where(r => !otherIds.Contains(r.Id)).ToList();
        }

        internal static bool IsLive(ref RevisionRow row)
        {
            return row.Id != -1;
        }
    }
}
