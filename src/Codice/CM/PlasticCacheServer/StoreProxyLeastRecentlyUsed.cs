/*
 * Saves a proxy least-recently-used index to a text file and loads it back. ToDisk writes one
 * pipe-separated line per entry, and FromDisk parses those lines and replays each one through
 * lru.Use, so the two methods must agree on field order. Both log elapsed milliseconds, entry
 * count and total size in gigabytes.
 */
using System;
using System.Globalization;
using System.IO;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

namespace Codice.CM.PlasticCacheServer
{
    public static class StoreProxyLeastRecentlyUsed
    {
        public static void ToDisk(string path, ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Save LRU to {0}", path);

            int start = Environment.TickCount;

            if (File.Exists(path))
            {
                File.Delete(path);
            }

            using (StreamWriter sw = new StreamWriter(path))
            {
                foreach (ProxyLeastRecentlyUsed.Entry entry in lru.GetEntries())
                {
                    // Fields are server, repository id, revision id, segment, size in bytes and
                    // last use; the time uses the round-trip "o" format with UTC kind so FromDisk
                    // can read it back as UTC.
                    sw.WriteLine(
                        $"{entry.Server}" +
                        $"|{entry.RepId}" +
                        $"|{entry.RevId}" +
                        $"|{entry.Segment}" +
                        $"|{entry.SizeInBytes}" +
                        $"|{new DateTime(entry.LastUtcUseTicks, DateTimeKind.Utc):o}");
                }
            }

            // Size is divided by 1024 three times, so 2147483648 bytes logs as 2.00 Gb.
            mLog.InfoFormat(
                "LRU info saved in {0} ms. {1} entries. {2:f2} Gb total in cache",
                Environment.TickCount - start,
                lru.GetEntries().Count,
                lru.GetTotalSizeInBytes() / 1024f / 1024f / 1024f);
        }

        public static void FromDisk(string path, ProxyLeastRecentlyUsed lru)
        {
            mLog.InfoFormat("Load LRU info from {0}", path);

            int start = Environment.TickCount;

            // The finally block logs the totals on every exit, including the early return for a
            // missing file and any exception while reading.
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                using (StreamReader sr = new StreamReader(path))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] parts = line.Split('|');

                        // Lines with fewer than six fields are skipped; extra fields are ignored.
                        if (parts.Length < 6)
                        {
                            continue;
                        }

                        string server = parts[0];
                        RepId repId = RepIdFromString.Get(parts[1].AsSpan());
                        // A line with an invalid repository id, or whose numbers or date fail to
                        // parse, is skipped, so one bad line does not stop the load.
                        if (repId.Equals(RepId.Invalid) ||
                            !long.TryParse(parts[2], out long revId) ||
                            !long.TryParse(parts[3], out long segment)  ||
                            !long.TryParse(parts[4], out long sizeInBytes) ||
                            !DateTime.TryParse(parts[5],
                                               System.Globalization.DateTimeFormatInfo.CurrentInfo,
                                               DateTimeStyles.RoundtripKind,
                                               out DateTime lastUtcUse))
                        {
                            continue;
                        }

                        // lru is not cleared beforehand; each parsed entry goes through Use in
                        // file order.
                        lru.Use(server, repId, revId, segment, lastUtcUse, sizeInBytes);
                    }
                }
            }
            finally
            {
                mLog.InfoFormat(
                    "LRU info loaded in {0} ms. {1} entries. {2:f2} Gb total in cache",
                    Environment.TickCount - start,
                    lru.GetEntries().Count,
                    lru.GetTotalSizeInBytes() / 1024f / 1024f / 1024f);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Proxy");

    } // StoreProxyLeastRecentlyUsed
}
