/*
 * Switches the server into or out of read-only mode for a shell request whose extra text names the
 * action. The text is parsed into an enable or disable action, and anything unparsable prints the
 * usage and reports result code 1. Each action prints progress before and after calling
 * ServerReadOnlyMode. Success reports 0, while any thrown exception has its message and stack
 * trace printed and reports 1 without being rethrown.
 */
using System;

using Codice.CM.Server.ReadOnly;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ServerReadonlyCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            var printer = new ProcessChannelPrinter(line.Id, line.Command, channel);

            try
            {
                // A failed parse returns before the switch, so this path writes exactly one result
                // code.
                if (!Parameters.TryParse(line.ExtraInfo, out var parameters))
                {
                    Parameters.PrintUsage(printer);
                    printer.WriteCommandResult(1);
                    return;
                }

                switch (parameters.Action)
                {
                    case Parameters.ActionEnum.Enable:
                        EnableReadonlyMode(printer);
                        break;
                    case Parameters.ActionEnum.Disable:
                        DisableReadonlyMode(printer);
                        break;
                    default:
                        // Reached when the text is a number outside the enum, such as "5", which
                        // Enum.TryParse still accepts; the catch below turns it into result 1.
                        throw new InvalidOperationException("Unknown option");
                }

                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                // Failures from Enter or Leave also land here, so the requester sees the message
                // rather than a broken channel.
                printer.Print("Error: {0}", ex.Message);
                printer.Print("StackTrace: {0}", ex.StackTrace);
                printer.WriteCommandResult(1);
            }
        }

        private static void DisableReadonlyMode(ProcessChannelPrinter printer)
        {
            printer.Print("Disabling read-only mode for the server");
            ServerReadOnlyMode.Leave();
            printer.Print("Read-only mode disabled");
        }

        private static void EnableReadonlyMode(ProcessChannelPrinter printer)
        {
            printer.Print("Enabling read-only mode for the server");
            ServerReadOnlyMode.Enter(new GetActiveCalls(), new GetRunningInstances());
            printer.Print("Read-only mode enabled");
        }

        private class Parameters
        {
            internal enum ActionEnum
            {
                Enable,
                Disable,
            }

            internal ActionEnum Action { get; }

            private Parameters(ActionEnum action)
            {
                Action = action;
            }

            internal static void PrintUsage(ProcessChannelPrinter printer)
            {
                printer.Print("Invalid parameters. Usage: server-readonly <enable|disable>");
            }

            internal static bool TryParse(string line, out Parameters parameters)
            {
                parameters = null;

                // A null ExtraInfo throws here instead of returning false, and the caller's catch
                // then reports it with result 1.
                line = line.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    return false;
                }

                // Matching ignores case, so "ENABLE" and "disable" both parse, and numeric text
                // such as "0" or "1" maps to Enable or Disable.
                if (!Enum.TryParse(line, ignoreCase: true, out ActionEnum action))
                {
                    return false;
                }

                parameters = new Parameters(action);
                return true;
            }
        }
    }
}
