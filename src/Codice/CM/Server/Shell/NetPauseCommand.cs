/*
 * Pauses the server's network connections through NetworkControl. It prints "OK" once that call
 * returns and sends result 0 in every case.
 */
using Codice.CM.Server.WatchDog;
using PlasticPipe.Server;

namespace Codice.CM.Server.Shell
{
    internal static class NetPauseCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                // If this throws, "OK" is skipped, and the finally block still sends result 0
                // before the exception propagates.
                NetworkControl.PauseNetwork();
                printer.Print("OK");
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
