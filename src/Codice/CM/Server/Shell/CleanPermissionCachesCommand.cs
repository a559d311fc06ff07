/*
 * Shell command that clears the permission cache of every organization and prints OK.
 */
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;

using SecurityManager.CheckPerm;

namespace Codice.CM.Server.Shell
{
    internal static class CleanPermissionCachesCommand
    {
        internal static void Run(
            Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                PermissionCache.ClearAllOrganizations();

                printer.Print("OK");
            }
            finally
            {
                // Result code 0 is written from finally even if clearing throws; the exception
                // still propagates afterwards.
                printer.WriteCommandResult(0);
            }
        }
    }
}
