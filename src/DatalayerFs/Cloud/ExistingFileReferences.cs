/*
 * Lets lookups run against the entry that a requested entry's blob refers to, then maps the hits
 * back to the requested entries. ResolveFileReferences returns the list to look up and a map from
 * each requested entry to its resolved entry. AdaptResult takes that same map and the original
 * list after the lookup has filled the result set.
 */
using System.Collections.Generic;

using DatalayerFs.Caches;

namespace DatalayerFs.Cloud
{
    internal static class ExistingFileReferences<T>
    {
        internal static (List<T> filesToLook, Dictionary<T, T> references)
            ResolveFileReferences(
                List<T> entries,
                ThreadSafeCache<int, int> blobReferenceCache,
                System.Func<T, int> getId,
                System.Func<int, T, T> buildEntryFromReferencedId)
        {
            // With no cache or an empty one, the caller's own list is returned with a null map,
            // and AdaptResult treats a null map as nothing to adapt.
            if (blobReferenceCache == null || blobReferenceCache.IsEmpty())
                return (entries, null);

            Dictionary<T, T> references = null; // requested entry => resolved entry
            List<T> filesToLook = entries;
            for (int i = 0; i < entries.Count; i++)
            {
                T entry = entries[i];

                if (!blobReferenceCache.TryGet(getId(entry), out int referencedId))
                    continue;

                if (references == null)
                {
                    // copy-on-write: unreferenced batches never allocate
                    references = new Dictionary<T, T>();
                    filesToLook = new List<T>(entries);
                }

                T resolved = buildEntryFromReferencedId(referencedId, entry);
                references[entry] = resolved;
                // The resolved entry goes into the same index, so filesToLook stays aligned with
                // entries. For example, if the entry at index 2 has id 7 and the cache maps 7 to
                // 3, slot 2 gets the entry built from 3.
                filesToLook[i] = resolved;
            }

            return (filesToLook, references);
        }

        internal static void AdaptResult(
            Dictionary<T, T> references,
            HashSet<T> result,
            List<T> originalEntries)
        {
            // an entry found through its reference is reported under the requested entry

            if (references == null || references.Count == 0)
                return;

            // Resolved entries that the lookup found but nobody requested are dropped by the
            // intersection below. A resolved entry that was also requested directly is kept.
            foreach (KeyValuePair<T, T> reference in references)
            {
                if (result.Contains(reference.Value))
                    result.Add(reference.Key);
            }

            // keep only the originally requested entries
            result.IntersectWith(originalEntries);
        }
    }
}
