/*
 * Admin command that restores an archived organization by passing the parsed arguments, together
 * with the blob-migration store service, to UnarchiveOrganization.Unarchive. It refuses to run
 * when organizations are not configured or the arguments do not parse, and it prints the returned
 * message on failure. Exceptions are logged with their stack trace before result 1 is reported.
 */
using System;

using Codice.CM.Data;
using Codice.CM.Server.Archive;
using Codice.CM.Server.Cloud;
using Codice.CM.Server.WatchDog;
using Codice.LogWrapper;

namespace Codice.CM.Server.Shell
{
    public class UnarchiveOrgCommand
    {
        public static void Run(
            ProcessChannel.Line line,
            ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(
                line.Id, line.Command, channel);

            try
            {
                if (Organizations.GetIfConfigured() == null)
                {
                    channelPrinter.Print(
                        "Organizations are not supported by this server");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                UnarchiveOrgCommand.Arguments arguments =
                    UnarchiveOrgCommand.Arguments.Parse(line.ExtraInfo);
                if (arguments == null)
                {
                    channelPrinter.Print("Wrong usage.");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                UnarchiveOrganization.UnarchiveOrgResult result =
                    UnarchiveOrganization.Unarchive(arguments.OrgId,
                        arguments.OrgName, arguments.CallbackUri,
                        StoreReposToMigrateBlobsFromCollabService.Get());

                if (!result.Success)
                {
                    channelPrinter.Print($"Error: {result.Message}");
                    channelPrinter.WriteCommandResult(1);
                    return;
                }

                channelPrinter.Print("OK");
                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                // The message is logged at error level and the stack trace at debug level, while
                // the channel only receives the message.
                mLog.ErrorFormat("There was an error unarchiving organization: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);
                channelPrinter.Print("Exception: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        private class Arguments
        {
            public uint OrgId { get; private set; }
            public string OrgName { get; private set; }
            public string CallbackUri { get; private set; }

            /// <summary>
            /// Arguments are positional and split on spaces or tabs: a required unsigned org id,
            /// then an optional org name and callback URI, with extra tokens ignored. For 42 myorg
            /// the result is OrgId 42, OrgName myorg and a null CallbackUri.
            /// </summary>
            public static Arguments Parse(string cmdArguments)
            {
                string[] args = cmdArguments.Trim().Split(
                    new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (args.Length < 1)
                    return null;

                uint orgId;
                // A non-numeric or negative first token makes the whole parse fail.
                if (!uint.TryParse(args[0], out orgId))
                    return null;

                string orgName = args.Length > 1 ? args[1] : null;
                string callbackUri = args.Length > 2 ? args[2] : null;

                return new UnarchiveOrgCommand.Arguments()
                {
                    OrgId = orgId,
                    OrgName = orgName,
                    CallbackUri = callbackUri
                };
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("UnarchiveOrgCommand");
    }
}
