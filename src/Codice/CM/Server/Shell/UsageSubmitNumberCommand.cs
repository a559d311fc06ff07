/*
 * Implements two shell commands that show or raise the submit number used to publish usage, one
 * for a single organization and one for every organization on the server. Each entry point turns
 * the line's extra text into an arguments object and fetches the OrganizationUsageMonitor. It then
 * prints either the current value or the newly raised one, followed by a replay reminder. The
 * finally block writes the command result whichever way the method leaves: 0 on success, and 1
 * after a parse failure, a missing monitor, an unknown organization or an exception.
 */
using Codice.CM.Server.Cloud;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class UsageSubmitNumberCommand
    {
        // Inspect (and, with --raise, move up by one) the submit number an
        // organization publishes its usage with.
        internal static void RunForOrganization(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);
            // Starts true, and each failure path clears it before returning, so the finally block
            // reports 1 for those paths and 0 for both the inspect path and the raise path.
            bool bIsOk = true;

            try
            {
                OrganizationArguments arguments =
                    OrganizationArguments.Parse(line.ExtraInfo);
                // Parse returns null for any line that does not fit the usage, and the command
                // then fails after printing the usage text.
                if (arguments == null)
                {
                    bIsOk = false;

                    channelPrinter.Print(
                        OrganizationArguments.USAGE);
                    return;
                }

                OrganizationUsageMonitor monitor = OrganizationUsageMonitorService.Get();
                if (monitor == null)
                {
                    bIsOk = false;

                    channelPrinter.Print("Catastrophic: No OrganizationUsageMonitor");
                    return;
                }

                IOrganizationExists organizations = Organizations.Get();
                // Checked before reading or raising, so an unknown id is reported here instead of
                // being handed to the monitor.
                if (!organizations.ExistsWithId(arguments.OrganizationId))
                {
                    bIsOk = false;

                    channelPrinter.Print(
                        "Organization {0} does not exist.", arguments.OrganizationId);
                    return;
                }

                if (!arguments.Raise)
                {
                    channelPrinter.Print(
                        "Organization {0} publishes usage with submit number {1}.",
                        arguments.OrganizationId,
                        monitor.GetSubmitNumber(arguments.OrganizationId));
                    channelPrinter.Print(
                        "  Use --raise to move it up by one.");
                    return;
                }

                // The value returned is the new submit number; it is both printed and passed to
                // the replay reminder.
                long iRaised = monitor.RaiseSubmitNumber(arguments.OrganizationId);
                channelPrinter.Print(
                    "Organization {0} now publishes usage with submit number {1}.",
                    arguments.OrganizationId,
                    iRaised);
                PrintReplayReminder(channelPrinter, iRaised);
                return;
            }
            catch (System.Exception ex)
            {
                // Exceptions from parsing, the monitor or the organization lookup end up here;
                // only the message is printed, and the finally block still writes result 1.
                bIsOk = false;

                channelPrinter.PrintRaw("Error: " + ex.Message);
            }
            finally
            {
                channelPrinter.WriteCommandResult(bIsOk ? 0 : 1);
            }
        }

        // Inspect (and, with --raise, move up) the submit number every
        // organization on this server publishes its usage with.
        internal static void RunForEveryOrganization(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);
            bool bIsOk = true;

            try
            {
                EveryOrganizationArguments arguments =
                    EveryOrganizationArguments.Parse(line.ExtraInfo);
                if (arguments == null)
                {
                    bIsOk = false;

                    channelPrinter.Print(
                        EveryOrganizationArguments.USAGE);
                    return;
                }

                OrganizationUsageMonitor monitor = OrganizationUsageMonitorService.Get();
                if (monitor == null)
                {
                    bIsOk = false;

                    channelPrinter.Print("Catastrophic: No OrganizationUsageMonitor");
                    return;
                }

                if (!arguments.Raise)
                {
                    channelPrinter.Print(
                        "Every organization publishes usage with at least submit number {0}. " +
                        "The highest number this server ever allocated is {1}.",
                        monitor.GetSubmitNumberFloor(),
                        monitor.GetSubmitNumberHighWaterMark());
                    channelPrinter.Print(
                        "  Use --raise to move every organization up by one, and --at-least " +
                        "to land on a given number so several servers end up on the same " +
                        "one. An organization raised on its own on this server is moved " +
                        "too; one that arrived from another server carrying a higher number " +
                        "of its own keeps it, so check it with usage-submit-number.");
                    return;
                }

                // AtLeast stays 0 when --at-least was not given, since 0 is the property's
                // default; the number returned is the one every organization now uses.
                long iRaised = monitor.RaiseSubmitNumberForEveryOrganization(arguments.AtLeast);
                channelPrinter.Print(
                    "Every organization now publishes usage with submit number {0}.",
                    iRaised);
                PrintReplayReminder(channelPrinter, iRaised);
                return;
            }
            catch (System.Exception ex)
            {
                bIsOk = false;

                channelPrinter.PrintRaw("Error: " + ex.Message);
            }
            finally
            {
                channelPrinter.WriteCommandResult(bIsOk ? 0 : 1);
            }
        }

        /// <summary>
        /// Printed after both raise paths with the number just reached, so the operator knows which
        /// value the replay must use.
        /// </summary>
        static void PrintReplayReminder(
            ProcessChannelPrinter channelPrinter, long iRaised)
        {
            channelPrinter.Print(
                "  Ask the metered billing team to replay this month up to now at submit number {0}, " +
                "with the flat form of the usage-replay -submit-no flag and not the offset one. Until " +
                "that replay lands, the part of the month before this cutoff no longer counts.",
                iRaised);
        }

        /// <summary>
        /// Returns true with bRaise false when args has no word at index, true with bRaise true
        /// when that word is exactly "--raise", and false for any other word. For example, {"42"}
        /// at index 1 gives true and false, while {"42", "--up"} gives false and so a usage error.
        /// </summary>
        static bool TryParseRaiseFlag(string[] args, int index, out bool bRaise)
        {
            bRaise = false;

            if (args.Length <= index)
                return true;

            if (args[index] != "--raise")
                return false;

            bRaise = true;
            return true;
        }

        /// <summary>
        /// Null or empty gives an empty array. RemoveEmptyEntries collapses runs of spaces, so "  7
        /// --raise " yields {"7", "--raise"}. Only the space character separates words.
        /// </summary>
        static string[] SplitArguments(string line)
        {
            if (string.IsNullOrEmpty(line))
                return new string[] { };

            return line.Split(
                new char[] { ' ' },
                System.StringSplitOptions.RemoveEmptyEntries);
        }

        class OrganizationArguments
        {
            internal const string USAGE =
                "usage-submit-number <org_id> [--raise]";

            internal uint OrganizationId { get; init; }

            internal bool Raise { get; init; }

            internal static OrganizationArguments Parse(string line)
            {
                string[] args = SplitArguments(line);

                // Exactly one id, optionally followed by the flag; "7 --raise extra" is rejected
                // here.
                if (args.Length < 1 || args.Length > 2)
                    return null;

                // uint.TryParse rejects non-numbers and negative values such as "-1".
                if (!uint.TryParse(args[0], out uint uiOrgId))
                    return null;

                if (!TryParseRaiseFlag(args, 1, out bool bRaise))
                    return null;

                return new OrganizationArguments
                {
                    OrganizationId = uiOrgId,
                    Raise = bRaise,
                };
            }
        }

        class EveryOrganizationArguments
        {
            internal const string USAGE =
                "usage-submit-number-every-organization [--raise [--at-least <number>]]";

            internal bool Raise { get; init; }

            internal long AtLeast { get; init; }

            internal static EveryOrganizationArguments Parse(string line)
            {
                string[] args = SplitArguments(line);

                if (args.Length > 3)
                    return null;

                // An empty line passes this check with bRaise false; a first word other than
                // --raise fails.
                if (!TryParseRaiseFlag(args, 0, out bool bRaise))
                    return null;

                // --at-least only belongs to a raise.
                if (args.Length < 2)
                    return new EveryOrganizationArguments { Raise = bRaise };

                // With two or more words, the first must have been --raise, there must be exactly
                // three words, and the second must be --at-least; "--raise --at-least" on its own
                // fails here.
                if (!bRaise || args.Length != 3 || args[1] != "--at-least")
                    return null;

                // Negative values are rejected, while 0 is accepted and behaves like leaving the
                // option out; "--raise --at-least 120" gives Raise true and AtLeast 120.
                if (!long.TryParse(args[2], out long iAtLeast) || iAtLeast < 0)
                    return null;

                return new EveryOrganizationArguments
                {
                    Raise = bRaise,
                    AtLeast = iAtLeast,
                };
            }
        }
    }
}
