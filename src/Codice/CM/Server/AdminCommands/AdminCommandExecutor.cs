/*
 * Splits an admin command string on spaces and routes it: the first word picks the handler,
 * "readonly" passes everything after the first space to ReadonlyCommand, and "backup" splits off
 * one more word as the sub-action and treats the remainder as the repository name.
 */
using Codice.CM.Common;


namespace Codice.CM.Server.AdminCommands
{
    internal static class AdminCommandExecutor
    {
        internal static string ExecuteCommand(uint orgId, string command)
        {
            string action = GetNextParameter(command);

            // For "backup enter myrep", action is "backup", commandRest is "enter myrep",
            // subAction is "enter" and repName is "myrep". A null or unrecognised first word goes
            // to the default case.
            switch (action)
            {
                case READ_ONLY_COMMAND:
                    return ReadonlyCommand.Execute(command.Substring(action.Length + 1));
                case BACKUP_MODE_COMMAND:
                    string commandRest = command.Substring(action.Length + 1);
                    string subAction = GetNextParameter(commandRest);
                    string repName = commandRest.Substring(subAction.Length + 1);
                    return BackupModeCommand.Execute(orgId, subAction, repName);
                default:
                    throw new CmException("ADMIN_COMMAND_NOT_VALID", command);
            }
        }

        static string GetNextParameter(string command)
        {
            if (string.IsNullOrEmpty(command))
                return command;

            int spaceIndex = command.IndexOf(' ');
            // A leading space gives index 0, so the whole string comes back as one parameter.
            if (spaceIndex > 0)
                return command.Substring(0, spaceIndex);

            return command;
        }

        const string BACKUP_MODE_COMMAND = "backup";
        const string READ_ONLY_COMMAND = "readonly";
    }
}
