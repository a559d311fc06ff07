/*
 * Reloads group information for every organization, one at a time, with a random pause between
 * organizations. A failure in one organization is caught, logged and counted, and the loop moves
 * on to the next one. Progress goes to both the channel and the log. The command reports 0 only
 * when every organization succeeded. It reports 1 when organizations are not configured or any
 * reload failed.
 */
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server.WatchDog;
using Codice.CM.Server.Security;
using Codice.LogWrapper;

namespace Codice.CM.Server.Shell
{
    /// <summary>
    /// Renews (re-loads) the auth provider data for every organisation,
    /// sleeping 2-5s between each one to avoid overloading the auth provider backend.
    /// </summary>
    internal static class ReloadAllOrganizationUsersCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            int resultCode = 0;

            try
            {
                // Null means this server has no organization support, so the command fails before
                // doing any work.
                var organizations = Organizations.GetIfConfigured();

                if (organizations == null)
                {
                    channelPrinter.Print("Organizations are not supported by this server");
                    resultCode = 1;
                    return;
                }

                // With an empty list the loop never runs, the summary reads "0/0", and since
                // succeeded equals Count the result is 0.
                List<uint> allOrgIds = organizations.GetAllOrganizationIds();

                channelPrinter.Print(
                    $"Renewing auth provider data for {allOrgIds.Count} organizations...");

                mLog.InfoFormat(
                    "Renewing auth provider data for {0} organizations",
                    allOrgIds.Count);

                int succeeded = 0;

                // The pause is skipped after the last organization, so N organizations give N-1
                // sleeps. The upper bound of Random.Next is exclusive, hence the +1, which gives
                // 2000–5000 ms inclusive. For example, 3 organizations add between 4 and 10
                // seconds.
                for (int i = 0; i < allOrgIds.Count; i++)
                {
                    uint orgId = allOrgIds[i];

                    channelPrinter.Print(
                        $"Renewing organization {orgId} ({i + 1}/{allOrgIds.Count})...");

                    if (TryReloadOrganization(orgId, channelPrinter))
                        succeeded++;

                    // Sleep between orgs to avoid overloading the auth provider
                    if (i < allOrgIds.Count - 1)
                        System.Threading.Thread.Sleep(
                            System.Random.Shared.Next(
                                MIN_SLEEP_MS, MAX_SLEEP_MS + 1));
                }

                string summary =
                    $"Done. {succeeded}/{allOrgIds.Count} organizations renewed successfully.";

                channelPrinter.Print(summary);
                mLog.Info(summary);

                // A single failed organization is enough to make the whole command report 1.
                resultCode = (succeeded == allOrgIds.Count) ? 0 : 1;
            }
            finally
            {
                // Runs on the early return for missing organization support too, so a result is
                // always written.
                channelPrinter.WriteCommandResult(resultCode);
            }
        }

        /// <summary>
        /// Resolves the user object for the organization id from the security factory and reloads
        /// its group info. Any exception is caught, logged with elapsed time and stack trace,
        /// echoed to the channel, and turned into false.
        /// </summary>
        static bool TryReloadOrganization(uint orgId, ProcessChannelPrinter channelPrinter)
        {
            // The difference of two TickCount readings gives elapsed milliseconds; unchecked int
            // wraparound keeps short intervals correct.
            int startTicks = System.Environment.TickCount;

            try
            {
                SecurityManager.SecurityFactory.GetUser(orgId).ReloadGroupInfo();

                mLog.InfoFormat(
                    "Renewed auth provider for org {0} in {1} ms",
                    orgId,
                    System.Environment.TickCount - startTicks);

                channelPrinter.Print("  Done.");
                return true;
            }
            catch (System.Exception ex)
            {
                mLog.ErrorFormat(
                    "Failed to renew org {0} after {1} ms: {2}{3}{4}",
                    orgId,
                    System.Environment.TickCount - startTicks,
                    ex.Message,
                    System.Environment.NewLine,
                    ex.StackTrace);

                channelPrinter.Print($"  ERROR: {ex.Message}");
                return false;
            }
        }

        const int MIN_SLEEP_MS = 2000;   // 2 seconds
        const int MAX_SLEEP_MS = 5000;   // 5 seconds

        static readonly ILog mLog = LogManager.GetLogger("ReloadAllOrganizationUsersCommand");
    }
}
