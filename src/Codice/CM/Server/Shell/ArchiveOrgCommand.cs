/*
 * Handles a channel command that archives one organization. It first checks that organizations are
 * configured, then parses the line's extra info into an org id and an optional callback URI. It
 * then calls ArchiveOrganization.Archive. Every outcome prints a text message followed by result
 * code 0 on success or 1 otherwise.
 */
using Codice.CM.Server.Archive;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.WatchDog;

namespace Codice.CM.Server.Shell
{
    internal static class ArchiveOrgCommand
    {
        internal static void Run(ProcessChannel.Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter printer = new ProcessChannelPrinter(
                line.Id,
                line.Command,
                channel);

            try
            {
                Organizations orgs = Organizations.GetIfConfigured();
                if (orgs == null)
                {
                    printer.Print(ERR_UNSUPPORTED_ARCHIVE_IN_SERVER);
                    printer.WriteCommandResult(1);
                    return;
                }

                Arguments args = Arguments.Parse(line.ExtraInfo);
                if (args == null)
                {
                    printer.Print(ERR_WRONG_USAGE);
                    printer.WriteCommandResult(1);
                    return;
                }

                ArchiveOrganization.ArchiveOrgResult result =
                    ArchiveOrganization.Archive(
                            OrganizationUsageMonitorService.Get(),
                            args.OrgId,
                            args.CallbackUri);

                if (!result.Success)
                {
                    printer.Print(ERR_PREFIX + result.Message);
                    printer.WriteCommandResult(1);
                    return;
                }

                printer.Print(OK);
                printer.WriteCommandResult(0);
            }
            catch (System.Exception ex)
            {
                printer.Print(EXCEPTION_PREFIX + ex.Message);
                printer.WriteCommandResult(1);
            }
        }

        const string OK = "OK";
        const string ERR_PREFIX = "Error: ";
        const string ERR_WRONG_USAGE = "Wrong usage.";
        const string ERR_UNSUPPORTED_ARCHIVE_IN_SERVER = "Organizations are not supported by this server";
        const string EXCEPTION_PREFIX = "Exception: ";

        class Arguments
        {
            public uint OrgId { get; private set; }
            public string CallbackUri { get; private set; }

            public static Arguments Parse(string cmdArguments)
            {
                // Splits on tabs and spaces and drops empty pieces. The first token must parse as
                // uint, a second becomes CallbackUri, and any further tokens are ignored. For
                // example, "42 cb" gives OrgId 42 and CallbackUri "cb", while "42" leaves
                // CallbackUri null and "x 1" returns null.
                string[] strSplitArr = cmdArguments.Trim().Split(new char[] { '\t', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);

                if (strSplitArr.Length < 1)
                    return null;

                uint orgId;

                if (!uint.TryParse(strSplitArr[0], out orgId))
                    return null;

                return
                    strSplitArr.Length == 1 ?
                        new Arguments() { OrgId = orgId } :
                        new Arguments() { OrgId = orgId, CallbackUri = strSplitArr[1] };
            }
        }
    }
}
