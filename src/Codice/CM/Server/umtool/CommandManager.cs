/*
 * Keeps one lazily created registry of user-management commands, keyed by name. Every command is
 * registered under both its long and its short name, so GetCommand accepts either. GetCommandList
 * removes the duplicate entries and returns one entry per command, sorted by long name.
 */
using System.Collections.Generic;

namespace Codice.CM.Server.umtool
{
    public class CommandManager
    {
        public static CommandManager Get()
        {
            // The first call builds the instance, and the constructor registers every command.
            if (mInstance == null)
                mInstance = new CommandManager();

            return mInstance;
        }

        CommandManager()
        {
            RegisterCommands();
        }

        /// <summary>
        /// Registers 15 commands, which gives 30 dictionary keys. All long and short names must be
        /// distinct, because Dictionary.Add throws on a duplicate key and the constructor would
        /// then fail.
        /// </summary>
        void RegisterCommands()
        {
            var createUserCommand = new CommandWithName(
                "createuser",
                "cu",
                new CreateUserCommand());
            RegisterCommand(createUserCommand);

            var createGroupCommand = new CommandWithName(
                "creategroup",
                "cg",
                new CreateGroupCommand());
            RegisterCommand(createGroupCommand);

            var removeUserCommand = new CommandWithName(
                "removeuser",
                "rmu",
                new DeleteUserCommand());
            RegisterCommand(removeUserCommand);

            var renameUserCommand = new CommandWithName(
                "renameuser",
                "rnu",
                new RenameUserCommand());
            RegisterCommand(renameUserCommand);

            var removeGroupCommand = new CommandWithName(
                "removegroup",
                "rmg",
                new DeleteGroupCommand());
            RegisterCommand(removeGroupCommand);

            var renameGroupCommand = new CommandWithName(
                "renamegroup",
                "rng",
                new RenameGroupCommand());
            RegisterCommand(renameGroupCommand);

            var addUserToGroupCommand = new CommandWithName(
                "addusertogroup",
                "autg",
                new AddUserToGroupCommand());
            RegisterCommand(addUserToGroupCommand);

            var addGroupToGroupCommand = new CommandWithName(
                "addgrouptogroup",
                "agtg",
                new AddGroupToGroupCommand());
            RegisterCommand(addGroupToGroupCommand);

            var removeUserFromGroupCommand = new CommandWithName(
                "removeuserfromgroup",
                "rmufg",
                new DeleteUserFromGroupCommand());
            RegisterCommand(removeUserFromGroupCommand);

            var removeGroupFromGroupCommand = new CommandWithName(
                "removegroupfromgroup",
                "rmgfg",
                new DeleteGroupFromGroupCommand());
            RegisterCommand(removeGroupFromGroupCommand);

            var changeUserPasswordCommand = new CommandWithName(
                "changeuserpassword",
                "passwd",
                new ChangeUserPasswordCommand());
            RegisterCommand(changeUserPasswordCommand);

            var listUsersCommand = new CommandWithName(
                "listusers",
                "lu",
                new ListUsersCommand());
            RegisterCommand(listUsersCommand);

            var listGroupsCommand = new CommandWithName(
                "listgroups",
                "lg",
                new ListGroupsCommand());
            RegisterCommand(listGroupsCommand);

            var listGroupMembersCommand = new CommandWithName(
                "listmembersfromgroup",
                "lmfg",
                new ListGroupMembersCommand());
            RegisterCommand(listGroupMembersCommand);

            var helpCommand = new CommandWithName(
                "help",
                "hlp",
                new HelpCommand());
            RegisterCommand(helpCommand);
        }

        /// <summary>
        /// Uses the dictionary's default comparer, so the match is case-sensitive: "cu" finds
        /// CreateUserCommand and "CU" returns null. Any unknown name also returns null.
        /// </summary>
        public BaseCommand GetCommand(string commandName)
        {
            CommandWithName plasticCommand;
            mCommands.TryGetValue(commandName, out plasticCommand);

            if (plasticCommand != null)
                return plasticCommand.Command;

            return null;
        }

        /// <summary>
        /// Each entry is stored twice, once under its short name and once under its long name.
        /// </summary>
        void RegisterCommand(CommandWithName command)
        {
            mCommands.Add(command.ShortName, command);
            mCommands.Add(command.LongName, command);
        }

        /// <summary>
        /// Values holds each entry twice. Contains compares by reference because CommandWithName
        /// does not override Equals, so the second copy is skipped and 15 entries remain.
        /// </summary>
        public CommandWithName[] GetCommandList()
        {
            List<CommandWithName> result = new List<CommandWithName>();

            foreach (CommandWithName commandWithName in mCommands.Values)
            {
                if (result.Contains(commandWithName))
                    continue;

                result.Add(commandWithName);
            }

            // Sorted by long name, so for example "addgrouptogroup" comes before "addusertogroup".
            result.Sort(new CommandComparer());
            return result.ToArray();
        }

        static CommandManager mInstance = null;

        readonly Dictionary<string, CommandWithName> mCommands =
            new Dictionary<string, CommandWithName>();
    }
}
