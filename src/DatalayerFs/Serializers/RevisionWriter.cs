using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes RevisionRow rows to a revisions data file, and the matching IdOffsetIndexRow entries
    /// to its index file.
    /// </summary>
    internal static class RevisionWriter
    {
        internal static void Write(
            List<RevisionInfo> revs,
            IMemoryMappedStorageFile indexFile,
            IMemoryMappedStorageFile dataFile,
            ThreadSafeCache<int, long> indexCacheToUpdate)
        {
            long dataOffset = WriteRevisionData(revs, dataFile);

            List<int> revIds = new List<int>(revs.Count);
            foreach (RevisionInfo rev in revs)
                revIds.Add((int)rev.Id);

            WriteRevisionIndexes(revIds, dataOffset, indexFile, indexCacheToUpdate);
        }

        /// <summary>
        /// Appends the rows and returns the offset of the first one.
        /// </summary>
        internal static long WriteRevisionData(List<RevisionInfo> revs, IMemoryMappedStorageFile dataFile)
        {
            RevisionRow[] rows = new RevisionRow[revs.Count];

            for (int i = 0; i < revs.Count; i++)
                rows[i] = BuildRow(revs[i]);

            return RowFile<RevisionRow>.Append(rows, dataFile);
        }

        /// <summary>
        /// The rows of revIds were written one after the other from dataOffset on.
        /// </summary>
        internal static void WriteRevisionIndexes(
            List<int> revIds,
            long dataOffset,
            IMemoryMappedStorageFile indexFile,
            ThreadSafeCache<int, long> indexCacheToUpdate)
        {
            IdOffsetIndexRow[] entries = new IdOffsetIndexRow[revIds.Count];

            for (int i = 0; i < revIds.Count; i++)
            {
                entries[i].Id = revIds[i];
                entries[i].Offset = dataOffset + (long)i * RevisionRow.StructSize;
            }

            RowFile<IdOffsetIndexRow>.Append(entries, indexFile);

            if (indexCacheToUpdate == null)
                return;

            foreach (IdOffsetIndexRow entry in entries)
                indexCacheToUpdate.Set(entry.Id, entry.Offset);
        }

        /// <summary>
        /// A parent that was not available yet is stored as its negated id; once it exists, the
        /// rows that point to it get the real id back.
        /// </summary>
        internal static void FixParentReferences(List<int> ids, IMemoryMappedStorageFile dataFile)
        {
            HashSet<int> pending = new HashSet<int>(ids);

            RowFile<RevisionRow>.Update(
                new PredicateCondition<RevisionRow>(
                    (ref RevisionRow r) => r.ParentId < -1 && pending.Contains(-r.ParentId)),
                dataFile,
                RevisionReader.IsLive,
                (ref RevisionRow r) => r.ParentId = -r.ParentId);
        }

        /// <summary>
        /// The keys are the ids of deleted revisions and the values the parents that replace them.
        /// </summary>
        internal static void UpdateParents(
            Dictionary<int, int> oldParentIdsByNewOnes, IMemoryMappedStorageFile dataFile)
        {
            RowFile<RevisionRow>.Update(
                new PredicateCondition<RevisionRow>(
                    (ref RevisionRow r) => oldParentIdsByNewOnes.ContainsKey(r.ParentId)),
                dataFile,
                RevisionReader.IsLive,
                (ref RevisionRow r) => r.ParentId = oldParentIdsByNewOnes[r.ParentId]);
        }

        internal static void UpdateChangeset(
            IFindCondition<RevisionRow> condition, int newChangesetId, IMemoryMappedStorageFile dataFile)
        {
            RowFile<RevisionRow>.Update(
                condition, dataFile, RevisionReader.IsLive,
                (ref RevisionRow r) => r.ChangesetId = newChangesetId);
        }

        /// <summary>
        /// Returns the ids of the revisions changed.
        /// </summary>
        internal static List<int> UpdateType(
            IFindCondition<RevisionRow> condition, int newType, IMemoryMappedStorageFile dataFile)
        {
            List<int> result = new List<int>();

            RowFile<RevisionRow>.Update(
                condition, dataFile, RevisionReader.IsLive,
                (ref RevisionRow r) =>
                {
                    r.Type = (byte)newType;
                    result.Add(r.Id);
                });

            return result;
        }

        static RevisionRow BuildRow(RevisionInfo rev)
        {
            // A new revision gets its GUID here, as the store gives new branches theirs.
            if (rev.GUID == Guid.Empty)
                rev.GUID = Guid.NewGuid();

            RevisionRow row = new RevisionRow();
            row.Id = (int)rev.Id;
            row.ItemId = (int)rev.ItemId;
            row.ParentId = (int)rev.ParentId;
            row.ChangesetId = (int)rev.Changeset;
            row.Type = (byte)rev.Type;
            row.Size = rev.Size;
            row.HashAlgorithm = (byte)rev.Hash.HashAlgorithm;

            unsafe
            {
                WriteGuid.ToRowField(rev.GUID, row.Guid);

                ReadOnlySpan<byte> hash = rev.Hash.Hash;
                hash.Slice(0, Math.Min(hash.Length, RevisionRow.HASH_LENGTH))
                    .CopyTo(new Span<byte>(row.Hash, RevisionRow.HASH_LENGTH));
            }

            return row;
        }
    }
}
