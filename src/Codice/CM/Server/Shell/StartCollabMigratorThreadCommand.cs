/*
 * Handles a shell command that starts the collab migrator thread with a throttle limit read from
 * the line's extra info, prints "OK" or the error message to the channel, then writes a result
 * code.
 */
using System;

using Codice.CM.Data;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class StartCollabMigratorThreadCommand
    {
        internal static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            int result = 0;
            try
            {
                Datalayer.Fs().StartCollabMigratorThread(
                    ParseThrottleLimit(line.ExtraInfo));
                channelPrinter.Print("OK");
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                // A failed start sets 1; the code stays 0 only when the start call returns
                // normally.
                result = 1;
            }
            finally
            {
                // Being in finally, the result code is written after the printed message on both
                // success and failure.
                channelPrinter.WriteCommandResult(result);
            }
        }

        /// <summary>
        /// Only the first tab- or space-separated token is read, so "  50 x" gives 50. Returns -1
        /// when there is no token or it is not an int.
        /// </summary>
        internal static int ParseThrottleLimit(string extraInfo)
        {
            string[] args = extraInfo.Trim().Split(
                new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            int limit;
            if (args.Length > 0 &&
                int.TryParse(args[0], out limit))
                return limit;

            return -1;
        }
    }
}
