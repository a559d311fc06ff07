/*
 * Shell command that prints blob cache entry statistics to a process channel. The
 * least-recently-used data comes from a store file named in the line's extra info or, when that is
 * blank, from the live file layer's cache.
 */
using System;
using System.IO;

using Codice.CM.Common.Serialization;
using Codice.CM.PlasticCacheServer;
using Codice.CM.Data;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class PrintLeastRecentlyUsedStats
    {
        internal static void Run(ProcessChannel.Line line,
                                 ProcessChannel channel)
        {
            ProcessChannelPrinter outputter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                string storeFileName = line.ExtraInfo.Trim();

                ProxyLeastRecentlyUsed leastRecentlyUsed;
                if (!string.IsNullOrEmpty(storeFileName))
                {
                    // A missing file simply ends the command; the finally block still reports
                    // result 0.
                    if (!File.Exists(storeFileName))
                        return;

                    leastRecentlyUsed = new ProxyLeastRecentlyUsed();
                    StoreProxyLeastRecentlyUsed.FromDisk(storeFileName, leastRecentlyUsed);
                }
                else
                {
                    // When the file layer is not available this yields null, and the null check
                    // below ends the command.
                    leastRecentlyUsed = Datalayer.Fs()?.GetLruCache();
                }

                if (leastRecentlyUsed == null)
                    return;

                ServerStatsPrinter stats = new ServerStatsPrinter(outputter);
                stats.PrintBlobCacheStats(leastRecentlyUsed.GetEntries());
            }
            catch {}
            finally
            {
                // Result 0 is written on every path, including early returns and swallowed errors,
                // so the caller always gets a reply.
                outputter.WriteCommandResult(0);
            }
        }
    }
}
