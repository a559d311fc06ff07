/*
 * Restarts the server's network connections through NetworkControl. It prints "OK" once the
 * restart call returns, and the finally block sends result 0 whether or not it throws.
 */
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server.Shell
{
    internal static class NetRestartCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            try
            {
                NetworkControl.RestartNetwork();
                printer.Print("OK");
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }
    }
}
