/*
 * Compacts the whole managed heap, including the large object heap, and reports the remaining size
 * in megabytes, ending with a success result.
 */
using System;
using System.Runtime;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class GcCompactCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print("Compacting GC memory... ");
                // CompactOnce applies only to the next blocking full collection, after which the
                // runtime sets the mode back to Default.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                // Blocking, compacting, forced collection of every generation.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
                // False here because the collection has just run.
                printer.Print("{0:0,0.00} Mb", GC.GetTotalMemory(false) / 1024f / 1024f);
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
