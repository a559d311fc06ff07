/*
 * Sends network statistics to the shell client by passing this command's printer to
 * ServerStatsPrinter.PrintUserStats, and always ends with result 0.
 */
using System.Net.Sockets;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class NetworkStatsCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                ServerStatsPrinter statsPrinter = new ServerStatsPrinter(printer);
                statsPrinter.PrintUserStats();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
