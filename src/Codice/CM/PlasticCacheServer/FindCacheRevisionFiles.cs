using System;
using System.Collections.Generic;
using System.IO;

namespace Codice.CM.PlasticCacheServer
{
    /// <summary>
    /// Finds the cache files of the given revisions under a repository folder: every segment
    /// (&lt;hex id&gt;-&lt;segment&gt;) and the file without a segment (&lt;hex id&gt;), as
    /// CacheRevisionPath lays them out; writers' temporary files are not included. Revisions with
    /// no file are left out of the result.
    /// </summary>
    public static class FindCacheRevisionFiles
    {
        public static List<string> Find(string repFolder, ICollection<long> revIds)
        {
            List<string> result = new List<string>();

            Dictionary<string, HashSet<string>> hexIdsByFolder =
                new Dictionary<string, HashSet<string>>();

            foreach (long revId in revIds)
            {
                string revHexId = CacheRevisionPath.GetRevisionHexId(revId);
                string folder = CacheRevisionPath.GetFolderPath(
                    repFolder, CacheRevisionPath.GetFolderName(revHexId.AsSpan()));

                HashSet<string> hexIds;
                if (!hexIdsByFolder.TryGetValue(folder, out hexIds))
                {
                    hexIds = new HashSet<string>();
                    hexIdsByFolder.Add(folder, hexIds);
                }

                hexIds.Add(revHexId);
            }

            foreach (KeyValuePair<string, HashSet<string>> pair in hexIdsByFolder)
            {
                if (!Directory.Exists(pair.Key))
                    continue;

                foreach (string file in Directory.GetFiles(pair.Key))
                {
                    // A writer's temporary file is not a cached revision yet.
                    if (file.EndsWith(CacheTmpFilePath.EXTENSION, StringComparison.Ordinal))
                        continue;

                    string hexId = CacheRevisionPath.GetRevisionHexIdFromPath(
                        file.AsSpan()).ToString();

                    if (pair.Value.Contains(hexId))
                        result.Add(file);
                }
            }

            return result;
        }
    }
}
