/*
 * Deletes leftover temporary cache files, the ones CacheFile writes before moving them into place,
 * once nothing has been written to them for longer than a grace period. Delete walks the cache
 * tree breadth first with a queue and checks cancellation once per folder. It returns how many
 * files it removed, counting files that disappeared before they could be deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class DeleteCacheTmpFiles
    {
        public static int Delete(
            string cachePath,
            TimeSpan tmpFileGracePeriod,
            CancellationToken cancellationToken)
        {
            if (!Directory.Exists(cachePath))
                return 0;

            // A file is old enough when its last write time is at or before this instant; with a
            // one hour grace period, a file written 30 minutes ago is kept.
            DateTime expiration = DateTime.UtcNow.Subtract(tmpFileGracePeriod);

            int deleted = 0;
            Queue<string> fifo = new Queue<string>();
            fifo.Enqueue(cachePath);

            while (fifo.Count > 0)
            {
                string path = fifo.Dequeue();

                // Cancellation stops the walk and returns the count reached so far.
                if (cancellationToken.IsCancellationRequested)
                    break;

                foreach (string subdir in Directory.GetDirectories(path))
                    fifo.Enqueue(subdir);

                foreach (string file in Directory.GetFiles(path, "*" + CacheTmpFilePath.EXTENSION))
                {
                    // Keep tmp files that are recent, they may still be being written by an
                    // active request.
                    if (File.GetLastWriteTimeUtc(file) > expiration)
                        continue;

                    if (TryDeleteFile(file))
                        deleted++;
                }
            }

            return deleted;
        }

        static bool TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                // A file that is already gone after a failed delete counts as deleted, since there
                // is nothing left to remove.
                if (!File.Exists(path))
                {
                    mLog.DebugFormat(
                        "File {0} cannot be deleted because it no longer exists.", path);
                    return true;
                }

                mLog.DebugFormat("File {0} cannot be deleted. Error:{1}", path, ex.Message);
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");
    }
}
