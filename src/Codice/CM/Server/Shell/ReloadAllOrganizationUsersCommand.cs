/*
 * Reloads auth provider group data for every configured organization, one at a time, and prints
 * progress to the channel while logging timings. If organizations are not configured, the command
 * stops with code 1. TryReloadOrganization catches each organization's failure, so the loop
 * continues, and the final code is 0 only when every reload succeeded. A random pause separates
 * consecutive organizations.
 */
using System;
using System.Collections.Generic;

using Codice.LogWrapper;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ReloadAllOrganizationUsersCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            int resultCode = 0;

            try
            {
                Organizations organizations = Organizations.GetIfConfigured();
                if (organizations == null)
                {
                    printer.Print("Organizations are not supported by this server");
                    resultCode = 1;
                    return;
                }

                List<uint> organizationIds = organizations.GetAllOrganizationIds();
                printer.Print($"Renewing auth provider data for {organizationIds.Count} organizations...");
                mLog.InfoFormat("Renewing auth provider data for {0} organizations", organizationIds.Count);

                int successCount = 0;

                for (int i = 0; i < organizationIds.Count; i++)
                {
                    uint orgId = organizationIds[i];
                    printer.Print($"Renewing organization {orgId} ({i + 1}/{organizationIds.Count})...");

                    if (TryReloadOrganization(orgId, printer))
                        successCount++;

                    // No pause follows the last organization, so with 3 organizations there are
                    // exactly 2 pauses.
                    if (i < organizationIds.Count - 1)
                        System.Threading.Thread.Sleep(System.Random.Shared.Next(MIN_SLEEP_MS, MAX_SLEEP_MS + 1));
                }

                string summary = $"Done. {successCount}/{organizationIds.Count} organizations renewed successfully.";
                printer.Print(summary);
                mLog.Info(summary);

                // With an empty list, 0 equals 0 and the result is 0.
                resultCode = (successCount == organizationIds.Count) ? 0 : 1;
            }
            finally
            {
                printer.WriteCommandResult(resultCode);
            }
        }

        /// <summary>
        /// Returns false instead of throwing, and logs the elapsed milliseconds both on success and
        /// on failure.
        /// </summary>
        static bool TryReloadOrganization(uint orgId, ProcessChannelPrinter channelPrinter)
        {
            int startTickCount = Environment.TickCount;

            try
            {
                // Any exception from fetching the user or reloading its groups is logged with its
                // stack trace, and the message alone is printed to the channel.
                SecurityManager.SecurityFactory.GetUser(orgId).ReloadGroupInfo();
                mLog.InfoFormat("Renewed auth provider for org {0} in {1} ms",
                    orgId, Environment.TickCount - startTickCount);
                channelPrinter.Print("  Done.");
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Failed to renew org {0} after {1} ms: {2}{3}{4}",
                    orgId, Environment.TickCount - startTickCount,
                    ex.Message, Environment.NewLine, ex.StackTrace);
                channelPrinter.Print($"  ERROR: {ex.Message}");
                return false;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("ReloadAllOrganizationUsersCommand");

        private const int MIN_SLEEP_MS = 2000;
        private const int MAX_SLEEP_MS = 5000;
    }
}
