/*
 * Prints the server's current connections to a shell channel through ServerStatsPrinter, either
 * with or without a header. Both entry points write result code 0 in a finally block, so a result
 * line is written even when printing throws, and the exception still propagates.
 */
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ShowConnectionsCommand
    {
        internal static void Print(ProcessChannel.Line line, ProcessChannel channel)
        {
            var printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                var statsPrinter = new ServerStatsPrinter(printer);
                statsPrinter.PrintConnections();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        /// <summary>
        /// Same flow as Print, but lists connections without the header.
        /// </summary>
        internal static void PrintNoHeader(ProcessChannel.Line line, ProcessChannel channel)
        {
            var printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                var statsPrinter = new ServerStatsPrinter(printer);
                statsPrinter.PrintConnectionsNoHeader();
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
