/*
 * Rebuilds the proxy's least-recently-used index by walking the cache folder tree and registering
 * each file whose name parses as a revision and segment, together with its size. Build is
 * throttled by a timestamp file in the root folder. It walks only when the last recorded run is
 * older than the given interval, and it writes a new timestamp only after a walk that was not
 * cancelled. The walk goes from the root through optional protocol folders, server folders,
 * repository folders named by a RepId and two-character revision folders. On the way it turns
 * folder names back into server strings.
 */
using System;
using System.IO;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class BuildLeastRecentlyUsedFromDisk
    {
        public static void Build(
            ProxyLeastRecentlyUsed lru,
            string path,
            TimeSpan minElapsedTimeSincePreviousRebuild,
            CancellationToken cancellationToken)
        {
            int start = Environment.TickCount;

            mLog.InfoFormat(
                "Walking the disk to build the LRU (least recently used). {0}", path);

            // A missing or unparsable timestamp file yields DateTime.MinValue, which makes the
            // elapsed time huge and lets the walk run.
            DateTime lastRun = LastRun.Get(Path.Combine(path, LAST_RUN_FILE_NAME));

            if ((DateTime.Now - lastRun) < minElapsedTimeSincePreviousRebuild)
            {
                mLog.InfoFormat(
                    "Last LRU rebuild from disk happened less than {0}. Skipping. {1}",
                    minElapsedTimeSincePreviousRebuild,
                    lastRun);
                return;
            }

            string[] servers = Directory.GetDirectories(path);

            foreach (string server in servers)
            {
                // Cancellation returns before the timestamp is saved, so the previous timestamp
                // stays in place and a cancelled walk does not delay the next one.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Every top-level folder starts with an empty protocol, and WalkServer decides
                // whether it holds repositories or servers.
                WalkServer(lru, string.Empty, server, cancellationToken);
            }

            mLog.InfoFormat(
                "Disk walk completed in {0} ms. {1:f2} Gb in total ({2} entries)",
                Environment.TickCount - start,
                lru.GetTotalSizeInBytes() / 1024f / 1024f / 1024f,
                lru.GetEntries().Count);

            // Stored with minute precision in local time, which LastRun.Get reads back on the next
            // call.
            LastRun.Save(Path.Combine(path, LAST_RUN_FILE_NAME), DateTime.Now);
        }

        static void WalkServer(
            ProxyLeastRecentlyUsed lru,
            string protocol,
            string path,
            CancellationToken cancellationToken)
        {
            string[] items = Directory.GetDirectories(path);

            foreach (string item in items)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                RepId repId = RepIdFromString.Get(Path.GetFileName(item.AsSpan()));

                if (repId.Equals(RepId.Invalid))
                {
                    WalkServer(lru, Path.GetFileName(path), item, cancellationToken);
                    continue;
                }

                string server = ConvertToServer(protocol, Path.GetFileName(path));

                // A protocol folder whose name has neither '-' nor ':' makes ConvertToServer
                // return null, and the repositories below it are skipped.
                if (string.IsNullOrEmpty(server))
                    continue;

                WalkRepo(lru, server, repId, item, cancellationToken);
            }
        }

        /// <summary>
        /// Each child of a repository folder is a revision folder, and its name is passed on so
        /// WalkFiles can match file names against it.
        /// </summary>
        static void WalkRepo(
            ProxyLeastRecentlyUsed lru,
            string server,
            RepId repId,
            string path,
            CancellationToken cancellationToken)
        {
            string[] items = Directory.GetDirectories(path);

            foreach (string item in items)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                WalkFiles(
                    lru,
                    server,
                    repId,
                    Path.GetFileName(item.AsSpan()),
                    item,
                    cancellationToken);
            }
        }

        static void WalkFiles(
            ProxyLeastRecentlyUsed lru,
            string server,
            RepId repId,
            ReadOnlySpan<char> dirname,
            string path,
            CancellationToken cancellationToken)
        {
            string[] files = Directory.GetFiles(path);

            foreach (string file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                ReadOnlySpan<char> fileName = Path.GetFileName(file.AsSpan());

                // Revision files are stored in a folder named after the first two characters of
                // their hex id (see CacheRevisionPath), so a file that does not start with the
                // folder name is not one of them.
                if (!fileName.StartsWith(dirname))
                    continue;

                // Names that do not parse as a revision id and segment are skipped without being
                // counted.
                if (!RevIdAndSegmentFromString.TryGet(
                    fileName,
                    out uint revId,
                    out long segment))
                {
                    continue;
                }

                // Entries found on disk are registered with DateTime.MinValue instead of an access
                // time, whereas downloads in CacheHandler pass DateTime.UtcNow.
                lru.Use(
                    server,
                    repId,
                    revId,
                    segment,
                    DateTime.MinValue,
                    SafeGetSize(file));
            }
        }

        /// <summary>
        /// Any failure reading the length, for example a file deleted between listing and lookup,
        /// gives 0 instead of aborting the whole walk.
        /// </summary>
        static long SafeGetSize(string path)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(path);
                return fileInfo.Length;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static string TestConvertToServer(string protocol, string server)
        {
            return ConvertToServer(protocol, server);
        }

        static string ConvertToServer(string protocol, string server)
        {
            if (!string.IsNullOrEmpty(protocol))
            {
                protocol = protocol.Replace('-', ':');

                if (protocol.IndexOf(':') < 0)
                    return null;
            }

            server = server.Replace('-', ':').Replace('#', '@');

            if (!string.IsNullOrEmpty(protocol))
                return protocol + "//" + server;

            return server;
        }

        static class LastRun
        {
            internal static DateTime Get(string path)
            {
                if (!File.Exists(path))
                    return DateTime.MinValue;

                if (DateTime.TryParse(File.ReadAllText(path), out var result))
                    return result;

                return DateTime.MinValue;
            }

            internal static void Save(string path, DateTime now)
            {
                File.WriteAllText(path, now.ToString("yyyy-MM-dd HH:mm"));
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("LRU");

        const string LAST_RUN_FILE_NAME = "proxy-last-cache-walk.dat";
    }
}
