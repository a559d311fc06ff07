/*
 * Splits a sequence lazily into consecutive chunks of `of` items, with a shorter last chunk: 5
 * items with of=2 give 2, 2 and 1. Each chunk re-enumerates the source through stacked Skip calls.
 */
using System.Collections.Generic;
using System.Linq;

namespace DatalayerFs.Cloud.S3
{
    internal static class SplitKeys
    {
        internal static IEnumerable<IEnumerable<T>> InChunks<T>
            (this IEnumerable<T> originalCollection, int of)
        {
            while(originalCollection.Any())
            {
                yield return originalCollection.Take(of);

                originalCollection = originalCollection.Skip(of);
            }
        }
    }
}
