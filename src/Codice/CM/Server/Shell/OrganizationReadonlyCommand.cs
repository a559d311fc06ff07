/*
 * Turns read-only mode on or off for one organization. It parses the action, the organization name
 * and an optional reason, and resolves the name to an id. The change goes to the per-organization
 * read-only service. Each failure path prints a message and sends result 1; success sends result
 * 0.
 */
using System;

using Codice.CM.Server.ReadOnly;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class OrganizationReadonlyCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(line.Id, line.Command, channel);
            // Checked before the try block, so this case sends only its message and result 1.
            if (OrganizationReadOnlyMode.GetIfConfigured() == null)
            {
                printer.Print("The read-only mode per organization is not initialized");
                printer.WriteCommandResult(1);
                return;
            }
            try
            {
                // Parse failures print usage and return result 1 without touching any
                // organization.
                if (!Parameters.TryParse(line.ExtraInfo, out Parameters parameters))
                {
                    Parameters.PrintUsage(printer);
                    printer.WriteCommandResult(1);
                    return;
                }
                Organizations organizations = Organizations.GetIfConfigured();
                if (organizations == null)
                {
                    printer.Print("This server doesn't have organization support");
                    printer.WriteCommandResult(1);
                    return;
                }

                // The id is resolved before the switch, so both actions work on the same
                // organization.
                uint orgId = Organizations.GetOrganizationIdFromName(organizations, parameters.Organization);

                switch (parameters.Action)
                {
                    case Parameters.ActionEnum.Enable:
                        EnableReadonlyMode(orgId, parameters.Organization, parameters.Reason, printer);
                        break;
                    case Parameters.ActionEnum.Disable:
                        DisableReadonlyMode(orgId, parameters.Organization, parameters.Reason, printer);
                        break;
                    default:
                        // Enum.TryParse also accepts numbers, so "1" parses as Disable, while "7"
                        // parses to an undefined value. That value reaches this default, and the
                        // catch below reports it with result 1.
                        throw new InvalidOperationException("Unknown option");
                }
                // Sent only after the chosen action returns without throwing.
                printer.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                // Any exception from parsing, lookup or the action is sent to the client as its
                // message and stack trace.
                printer.Print("Error: {0}", ex.Message);
                printer.Print("StackTrace: {0}", ex.StackTrace);
                printer.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Passes new GetActiveCalls and GetRunningInstances objects to Enable along with the
        /// organization id and reason.
        /// </summary>
        private static void EnableReadonlyMode(uint orgId, string organizationName, ReadonlyReason reason, ProcessChannelPrinter printer)
        {
            printer.Print($"Enabling read-only mode for organization '{organizationName}' ({orgId})");
            OrganizationReadOnlyMode.GetIfConfigured().Enable(orgId, reason, new GetActiveCalls(), new GetRunningInstances());
            printer.Print("Read-only mode enabled");
        }

        private static void DisableReadonlyMode(uint orgId, string organizationName, ReadonlyReason reason, ProcessChannelPrinter printer)
        {
            printer.Print($"Disabling read-only mode for organization '{organizationName}' ({orgId})");
            OrganizationReadOnlyMode.GetIfConfigured().Disable(orgId, reason);
            printer.Print("Read-only mode disabled");
        }

        /// <summary>
        /// Holds the parsed arguments of one command. The constructor is private, so instances come
        /// only from TryParse.
        /// </summary>
        private class Parameters
        {
            internal enum ActionEnum
            {
                Enable,
                Disable,
            }

            internal ActionEnum Action { get; }

            internal string Organization { get; }

            internal ReadonlyReason Reason { get; }

            private Parameters(ActionEnum action, string organization, ReadonlyReason reason)
            {
                Action = action;
                Organization = organization;
                Reason = reason;
            }

            internal static void PrintUsage(ProcessChannelPrinter printer)
            {
                printer.Print("Invalid parameters. Usage: organization-readonly <enable|disable> <organization> [readonly_reason]");
            }

            internal static bool TryParse(string line, out Parameters parameters)
            {
                parameters = null;
                if (string.IsNullOrEmpty(line))
                {
                    return false;
                }

                // Runs of spaces are dropped, so "enable  acme   Maintenance" gives three tokens.
                // An organization name with spaces cannot be passed.
                string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // Two tokens are required (action, organization), and an optional third token is
                // the reason.
                if (args.Length < 2 || args.Length > 3)
                {
                    return false;
                }

                // Case-insensitive, so "ENABLE" and "enable" both match.
                if (!Enum.TryParse(args[0], true, out ActionEnum action))
                {
                    return false;
                }

                // Defaults to None when only two tokens are given. A third token that is not a
                // ReadonlyReason name or number fails the whole parse.
                ReadonlyReason readonlyReason = ReadonlyReason.None;
                if (args.Length == 3 && (!Enum.TryParse(args[2], true, out readonlyReason)))
                {
                    return false;
                }

                parameters = new Parameters(action, args[1], readonlyReason);
                return true;
            }
        }
    }
}
