/*
 * Sends process information by passing this command's printer to
 * ServerStatsPrinter.PrintProcessInfo, and always ends with result 0.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ProcInfoCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                ServerStatsPrinter statsPrinter = new ServerStatsPrinter(printer);
                statsPrinter.PrintProcessInfo();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
