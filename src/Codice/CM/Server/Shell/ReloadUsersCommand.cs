/*
 * Reloads user and group information for one organization, named by the optional argument, and
 * reports "OK" with result 0 on success.
 */
using System;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal class ReloadUsersCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            // A missing argument becomes an empty name, and surrounding spaces are trimmed.
            string organizationName = string.IsNullOrEmpty(line.ExtraInfo) ? string.Empty : line.ExtraInfo.Trim();

            // Resolved outside the try block, so a failure here sends no result line at all.
            uint organizationId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organizationName);

            // Starts at 1, so if ReloadGroupInfo throws, the finally block reports failure before
            // the exception propagates.
            int resultCode = 1;
            try
            {
                SecurityManager.SecurityFactory.GetUser(organizationId).ReloadGroupInfo();
                printer.Print("OK");
                resultCode = 0;
            }
            finally
            {
                printer.WriteCommandResult(resultCode);
            }
        }
    }
}
