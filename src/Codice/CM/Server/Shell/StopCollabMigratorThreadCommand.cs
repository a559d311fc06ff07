/*
 * Admin command that asks the filesystem datalayer to stop the Collab migrator thread, passing 120
 * as given, and reports OK with result 0 or the exception message with result 1.
 */
using System;

using Codice.CM.Data;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class StopCollabMigratorThreadCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                Datalayer.Fs().StopCollabMigratorThread(120);
                // OK is printed only after StopCollabMigratorThread has returned without throwing.
                channelPrinter.Print("OK");
                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }
    }
}
