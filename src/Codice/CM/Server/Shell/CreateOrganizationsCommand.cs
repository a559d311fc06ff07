/*
 * Creates a numbered range of cloud organizations from a shell command line and reports the
 * outcome through the process channel. It writes result code 0 on success and 1 on bad arguments
 * or any failure.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Shell
{
    internal class CreateOrganizationsCommand
    {
        internal static void Run(
            Codice.CM.Server.WatchDog.ProcessChannel.Line line,
            Codice.CM.Server.WatchDog.ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            string[] args = line.ExtraInfo.Trim().Split(
                new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // Exactly four tokens separated by tabs or spaces are required, and both ids must
            // parse as unsigned integers, so negative or non-numeric ids end up here.
            if (args.Length != 4 || !uint.TryParse(args[1], out uint startId)
                || !uint.TryParse(args[2], out uint endId))
            {
                printer.Print("FAILED. Usage: createorganizations <PREFIX> <START_ID> <END_ID> <OWNER>");
                printer.WriteCommandResult(1);
                return;
            }

            string prefix = args[0];
            string owner = args[3];

            try
            {
                // The range is inclusive: prefix "org", start 5 and end 7 create org5, org6 and
                // org7 with ids 5 to 7. A start above the end creates nothing but still prints OK.
                // An exception stops the loop, and organizations created before it remain.
                for (uint id = startId; id <= endId; id++)
                {
                    CreateOrganization.WithId(
                        id, prefix + id.ToString(),
                        owner, string.Empty,
                        Organizations.Type.cloud,
                        null);
                }

                printer.Print("OK");
                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                printer.Print("Error: " + ex.Message);
                printer.WriteCommandResult(1);
            }
        }
    }
}
