/*
 * Handles a shutdown command line received on the process channel. It prints progress tagged with
 * the line's id and command, then prepares the server using the line's extra info. It writes
 * result code 0 even if that preparation throws, then waits half a second and calls the callback
 * that stops the main loop.
 */
using System.Threading;

using Codice.CM.Server.Shell;

namespace Codice.CM.Server.WatchDog
{
    class ShutdownCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel,
            System.Action stopMainLoop)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id,
                line.Command,
                channel);

            try
            {
                printer.Print(STR_SHUTTING_DOWN);
                ServerShutdown.PrepareForShutdown(channel, line.ExtraInfo);
                printer.Print(OK);
            }
            finally
            {
                // Runs in finally, so result 0 is written even when PrepareForShutdown throws. In
                // that case the exception propagates afterwards, and the sleep and stopMainLoop
                // below are never reached.
                printer.WriteCommandResult(0);
            }

            Thread.Sleep(500);
            stopMainLoop();
        }

        const string STR_SHUTTING_DOWN = "Shutting down server...";
        const string OK = "OK";
    }
}
