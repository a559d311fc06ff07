/*
 * Checks which cached revision segments are on the local disk. A single segment is checked through
 * its computed read path. A batch of revisions is checked by finding the matching files under the
 * repository folder and reading each revision id back from its path.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;

namespace DatalayerFs.Cloud
{
    internal static class ExistOnCache
    {
        internal static bool Exists(string repFolder, DataObjIdPlusSegment segment)
        {
            return File.Exists(
                CacheRevisionPath.GetFullPathToRead(
                    repFolder, segment.ObjId, (long)segment.Segment));
        }

        internal static HashSet<long> GetExistingRevisions(string repFolder, ICollection<long> revIds)
        {
            var existingPaths = FindCacheRevisionFiles.Find(repFolder, revIds);

            // With no matching files, an empty set is returned straight away, without parsing any
            // path.
            if (existingPaths.Count == 0)
                return new HashSet<long>();

            var existingRevisions = new HashSet<long>();

            foreach (string path in existingPaths)
            {
                existingRevisions.Add(CacheRevisionPath.GetRevisionIdFromPath(path.AsSpan()));
            }
            return existingRevisions;
        }
    }
}
