/*
 * Forces a full garbage collection and reports the managed heap size that remains, in megabytes,
 * followed by a success result for the shell client.
 */
using System;
using System.Runtime;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class GcCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print("Garbage collecting... ");
                // GetTotalMemory(true) collects before measuring, and the two divisions by 1024
                // turn bytes into megabytes, so 1610612736 bytes prints as "1,536.00 Mb".
                printer.Print("{0:0,0.00} Mb", GC.GetTotalMemory(true) / 1024f / 1024f);
            }
            finally
            {
                // The finally block sends result 0 even when a print throws.
                printer.WriteCommandResult(0);
            }
        }
    }
}
