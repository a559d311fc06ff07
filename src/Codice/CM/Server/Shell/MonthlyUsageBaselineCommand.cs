/*
 * Runs the shell command that has the organization usage monitor force a monthly usage baseline.
 * The command is a dry run unless "--execute" is given as the only argument. Arguments are parsed
 * first: invalid input prints the usage text, a missing monitor prints an error, and an exception
 * prints its message. Every path, including the early returns, ends in the finally block, which
 * writes result code 0 on success and 1 otherwise.
 */
using Codice.CM.Server.Cloud;

using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class MonthlyUsageBaselineCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            bool success = true;

            try
            {
                // A null result means the arguments were rejected, and the usage string is printed
                // instead.
                Arguments arguments = Arguments.Parse(line.ExtraInfo);

                if (arguments == null)
                {
                    success = false;
                    printer.Print(Arguments.USAGE);
                    return;
                }

                OrganizationUsageMonitor monitor = OrganizationUsageMonitorService.Get();
                if (monitor == null)
                {
                    success = false;
                    printer.Print("Catastrophic: No OrganizationUsageMonitor");
                    return;
                }

                // The monitor reports its progress through this callback, and each message is
                // written with PrintRaw instead of Print.
                monitor.ForceMonthlyUsageBaseline(arguments.DryRun, message => printer.PrintRaw(message));

                if (arguments.DryRun)
                    printer.Print("  Use --execute to send the baseline.");
            }
            catch (System.Exception e)
            {
                success = false;
                printer.PrintRaw("Error: " + e.Message);
            }
            finally
            {
                // Because this runs in finally, exactly one result line is written even after an
                // early return or a caught exception.
                printer.WriteCommandResult(success ? 0 : 1);
            }
        }

        class Arguments
        {
            internal const string USAGE = "monthly-usage-baseline [--execute]";

            internal bool DryRun { get; init; }

            /// <summary>
            /// Null, empty or all-space input means a dry run, and exactly the token "--execute"
            /// turns the dry run off. More than one token, or any other single token, returns null.
            /// For example, "--execute --execute" splits into two tokens and is rejected, and
            /// "--Execute" fails the case-sensitive switch.
            /// </summary>
            internal static Arguments Parse(string line)
            {
                if (string.IsNullOrEmpty(line))
                    return new Arguments { DryRun = true };

                string[] args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0)
                    return new Arguments { DryRun = true };

                if (args.Length > 1)
                    return null;

                switch (args[0])
                {
                    case "--execute":
                        return new Arguments { DryRun = false };
                    default:
                        return null;
                }
            }
        }
    }
}
