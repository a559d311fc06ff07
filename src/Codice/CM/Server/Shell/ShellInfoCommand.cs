/*
 * Answers a shell info request with a name for this server, then writes result code 0 in a finally
 * block. The name is the machine name and port of the first socket-based server, or "pid:" plus
 * the channel id when none are running.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ShellInfoCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel,
            ShellChannel.ChannelId channelId,
            List<RunningSocketBasedServer> socketServers)
        {
            var printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                printer.Print(GetServerName(channelId, socketServers));
            }
            finally
            {
                printer.WriteCommandResult(0);
            }
        }

        static string GetServerName(
            ShellChannel.ChannelId channelId,
            List<RunningSocketBasedServer> socketServers)
        {
            if (socketServers == null || socketServers.Count == 0)
                return "pid:" + channelId.Get();

            // Only the first server's port is used, giving a name such as "BUILD01:8087" for a
            // machine BUILD01 listening on port 8087.
            return string.Format("{0}:{1}",
                Environment.MachineName,
                socketServers[0].EndPoint.Port);
        }
    }
}
