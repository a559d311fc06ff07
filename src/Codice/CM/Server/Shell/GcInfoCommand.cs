/*
 * Sends garbage collection usage to the shell client by giving this command's printer to
 * ServerStatsPrinter, and always ends with result 0.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class GcInfoCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                ServerStatsPrinter statsPrinter = new ServerStatsPrinter(printer);
                statsPrinter.PrintGCUsage();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
