/*
 * Runs the shell command that forces a monthly usage baseline through the organization usage
 * monitor. By default it only does a dry run. The extra text on the command line is parsed first,
 * and anything other than nothing or the single token "--execute" is rejected with the usage text.
 * The monitor's progress messages are passed straight to the channel. The result code is 0 on
 * success and 1 on bad usage, a missing monitor or any exception, and the finally block writes it
 * on every path, early returns included.
 */
using System;

using Codice.CM.Server.Cloud;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class MonthlyUsageBaselineCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            // Set to 1 by each failure branch; the finally block reports whatever value it holds
            // when the method leaves.
            int resultCode = 0;

            try
            {
                Arguments args = Arguments.Parse(line.ExtraInfo);

                // A null result means Parse rejected the input, so the usage line is printed
                // instead of running anything.
                if (args == null)
                {
                    resultCode = 1;

                    channelPrinter.Print(Arguments.USAGE);

                    return;
                }

                OrganizationUsageMonitor usageMonitor = OrganizationUsageMonitorService.Get();

                if (usageMonitor == null)
                {
                    resultCode = 1;

                    channelPrinter.Print("Catastrophic: No OrganizationUsageMonitor");

                    return;
                }

                // The first argument decides whether the baseline is really sent; each message the
                // monitor emits is written unformatted via PrintRaw.
                usageMonitor.ForceMonthlyUsageBaseline(
                    args.DryRun,
                    message => channelPrinter.PrintRaw(message));

                if (args.DryRun)
                    channelPrinter.Print("  Use --execute to send the baseline.");
            }
            catch (Exception ex)
            {
                resultCode = 1;

                channelPrinter.PrintRaw(string.Format(
                    "Error: {0}", ex.Message));
            }
            finally
            {
                // This runs after the early returns as well, so the caller always receives a
                // result line.
                channelPrinter.WriteCommandResult(resultCode);
            }
        }

        class Arguments
        {
            internal const string USAGE = "monthly-usage-baseline [--execute]";

            internal bool DryRun { get; init; }

            /// <summary>
            /// Null, empty or whitespace-only input gives a dry run, exactly one "--execute" token
            /// gives a real run, and anything else returns null; for example "--execute now" splits
            /// into two tokens and is rejected.
            /// </summary>
            internal static Arguments Parse(string line)
            {
                // No extra arguments means dry-run (read-only by default)
                if (string.IsNullOrEmpty(line))
                    return new Arguments { DryRun = true };

                string[] splittedLine = line.Split(
                    new char[] { ' ' },
                    StringSplitOptions.RemoveEmptyEntries);

                // Input such as "   " reaches here, because RemoveEmptyEntries leaves no tokens.
                if (splittedLine.Length == 0)
                    return new Arguments { DryRun = true };

                if (splittedLine.Length > 1)
                    return null;

                // This uses ordinal, case-sensitive string equality, so "--EXECUTE" is refused.
                if (splittedLine[0] != "--execute")
                    return null;

                return new Arguments { DryRun = false };
            }
        }
    }
}
