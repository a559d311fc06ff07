using System.Collections.Generic;

using DatalayerFs.Caches;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes BlobReferenceRow rows (revisions that reuse the data of another revision) and keeps
    /// the repository's reference cache in step.
    /// </summary>
    internal static class BlobReferenceWriter
    {
        /// <summary>
        /// objectIds[i] reuses the data of referencedIds[i].
        /// </summary>
        internal static void Write(
            List<int> objectIds,
            List<int> referencedIds,
            IMemoryMappedStorageFile file,
            ThreadSafeCache<int, int> cache)
        {
            BlobReferenceRow[] rows = new BlobReferenceRow[objectIds.Count];

            for (int i = 0; i < objectIds.Count; i++)
            {
                rows[i].ObjectId = objectIds[i];
                rows[i].ReferencedId = referencedIds[i];
            }

            RowFile<BlobReferenceRow>.Append(rows, file);

            if (cache == null)
                return;

            foreach (BlobReferenceRow row in rows)
                cache.Set(row.ObjectId, row.ReferencedId);
        }

        /// <summary>
        /// Deletes the references of the given revisions; a deleted row keeps its place with an
        /// ObjectId of -1.
        /// </summary>
        internal static void Delete(HashSet<int> objectIds, IMemoryMappedStorageFile file, ThreadSafeCache<int, int> cache)
        {
            RowFile<BlobReferenceRow>.Update(
                new PredicateCondition<BlobReferenceRow>((ref BlobReferenceRow r) => objectIds.Contains(r.ObjectId)),
                file,
                IsLive,
                (ref BlobReferenceRow r) => r.ObjectId = -1);

            if (cache == null)
                return;

            foreach (int objectId in objectIds)
                cache.Remove(objectId);
        }

        static bool IsLive(ref BlobReferenceRow row)
        {
            return !BlobReferenceRow.IsEmpty(ref row);
        }
    }
}
