/*
 * Creates an organization from the shell line "NAME ID OWNER [UNITY_ORG_ID [unity|cloud]]": it
 * checks the token count and a numeric id, then calls CreateOrganization.WithId and prints OK or
 * the exception message, with result 0 or 1.
 */
using Codice.CM.Server.WatchDog;
using static Codice.CM.Server.WatchDog.ProcessChannel;
using System;

namespace Codice.CM.Server.Shell
{
    internal class CreateOrganizationCommand
    {
        internal static void Run(Line line, ProcessChannel channel)
        {
            ProcessChannelPrinter channelPrinter = new ProcessChannelPrinter(line.Id, line.Command, channel);

            string[] args = line.ExtraInfo.Trim().Split(
                new char[] { '\t', ' ' },
                StringSplitOptions.RemoveEmptyEntries);

            // This validation runs outside the try, so only failures from the creation call are
            // caught below; the id must parse as an unsigned integer.
            if ((args.Length < 3) || (args.Length > 5) || !uint.TryParse(args[1], out uint orgId))
            {
                channelPrinter.Print("FAILED. Usage: createorganization <NAME> <ID> <OWNER> [<UNITY_ORG_ID> [unity|cloud]]");
                channelPrinter.WriteCommandResult(1);
                return;
            }

            string name = args[0];
            string owner = args[2];
            // With no fourth token the connected id is an empty string.
            string connectedUnityOrganizationId = args.Length >= 4 ? args[3] : string.Empty;
            Organizations.Type orgType = GetOrganizationTypeFromCreateOrganizationArgs(args);

            try
            {
                CreateOrganization.WithId(
                    orgId,
                    name,
                    owner,
                    connectedUnityOrganizationId,
                    orgType,
                    null);
                channelPrinter.Print("OK");
                channelPrinter.WriteCommandResult(0);
            }
            catch (Exception ex)
            {
                channelPrinter.Print("Error: " + ex.Message);
                channelPrinter.WriteCommandResult(1);
            }
        }

        /// <summary>
        /// Three tokens give cloud and four give unity; with five, only the exact, case-sensitive
        /// word "cloud" gives cloud, so "Cloud", "unity" or any other word gives unity.
        /// </summary>
        static Organizations.Type GetOrganizationTypeFromCreateOrganizationArgs(string[] args)
        {
            if (args.Length < 4)
                return Organizations.Type.cloud;

            if (args.Length < 5)
                return Organizations.Type.unity;

            return args[4] == "cloud"
                ? Organizations.Type.cloud
                : Organizations.Type.unity;
        }
    }
}
