/*
 * Reports whether the process runs server or workstation garbage collection and which GC latency
 * mode is active, then ends with result 0.
 */
using System;
using System.Runtime;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class GcFlavorCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                printer.Print("GC FLAVOUR");
                printer.Print("GC Mode: " + (GCSettings.IsServerGC ? "Server" : "Workstation"));
                // ToString gives the enum member name, for example "Interactive" or
                // "SustainedLowLatency".
                printer.Print("Latency mode: " + GCSettings.LatencyMode.ToString());
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
