/*
 * Forces a full garbage collection, waits for pending finalizers, and prints the managed heap size
 * in megabytes.
 */
using System;

using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

namespace Codice.CM.Server.Shell
{
    internal static class CollectCommand
    {
        internal static void Run(Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                channelPrinter.Print("Garbage collecting... ");

                GC.Collect();
                GC.WaitForPendingFinalizers();

                // GetTotalMemory(false) reads the size without another collection; dividing by
                // 1024 twice turns bytes into megabytes, shown with group separators and two
                // decimals.
                channelPrinter.Print(
                    "{0:0,0.00} Mb",
                    (GC.GetTotalMemory(false) / 1024f / 1024f));
            }
            finally
            {
                // Inside finally, result 0 is written even if printing throws; the exception still
                // propagates.
                channelPrinter.WriteCommandResult(0);
            }
        }
    }
}
