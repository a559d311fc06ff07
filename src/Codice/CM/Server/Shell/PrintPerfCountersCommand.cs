/*
 * Sends the names of all registered performance counters, one per ack line, after a two-line
 * heading, then result 0.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class PrintPerfCountersCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                printer.Print("Available performance counters:");
                printer.Print("===============================");
                foreach (string key in PerformanceCounters.Get().List())
                {
                    printer.Print(key);
                }

                // The return still runs the finally block, so result 0 is sent after the list.
                return;
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
