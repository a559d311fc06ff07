/*
 * Concrete user and group commands that all share one pattern. Each command checks its argument
 * count and prints its help, returning -1, when the count is wrong or an argument is empty. It
 * then calls UserGroupManagement with the users and groups file paths. Any exception is printed as
 * its message and gives -1, and success gives 0. Every command here derives from
 * RequireServerRestartBaseCommand, so RequiresServerRestart is true for all of them.
 */
using System;

using Codice.CM.Server.UpProvider;

namespace Codice.CM.Server.umtool
{
    public class CreateUserCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // Both arguments go to the User constructor in the order given, and only the users
                // file is passed.
                UserGroupManagement.CreateUser(new User(args[0], args[1]), mUsersFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpCreateUser);
        }
    }

    public class CreateGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // Only the groups file is passed.
                UserGroupManagement.CreateGroup(new Group(args[0]), mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpCreateGroup);
        }
    }

    public class DeleteUserCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // Both files are passed.
                UserGroupManagement.DeleteUser(args[0], mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteUser);
        }
    }

    public class RenameUserCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // Both files are passed, with the two arguments in the order given.
                UserGroupManagement.RenameUser(args[0], args[1], mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpRenameUser);
        }
    }

    public class DeleteGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // Only the groups file is passed, unlike DeleteUser, which also gets the users
                // file.
                UserGroupManagement.DeleteGroup(args[0], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteGroup);
        }
    }

    public class RenameGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // Only the groups file is passed, with the two arguments in the order given.
                UserGroupManagement.RenameGroup(args[0], args[1], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpRenameGroup);
        }
    }

    public class AddUserToGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // The arguments are passed in the order given, together with both files.
                UserGroupManagement.AddUserToGroup(
                    args[0], args[1], mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpAddUserToGroup);
        }
    }

    public class AddGroupToGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // The arguments are passed reversed: "a b" on the command line calls
                // AddGroupToGroup("b", "a", ...).
                UserGroupManagement.AddGroupToGroup(args[1], args[0], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpAddGroupToGroup);
        }
    }

    public class DeleteUserFromGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // The arguments are passed in the order given, together with both files.
                UserGroupManagement.DeleteUserFromGroup(
                    args[0], args[1], mUsersFile, mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteUserFromGroup);
        }
    }

    public class DeleteGroupFromGroupCommand : RequireServerRestartBaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 2))
            {
                Console.WriteLine(GetHelp());
                return -1;
            }

            try
            {
                // Reversed like AddGroupToGroupCommand: "a b" on the command line calls
                // DeleteGroupFromGroup("b", "a", ...).
                UserGroupManagement.DeleteGroupFromGroup(args[1], args[0], mGroupsFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return -1;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpDeleteGroupFromGroup);
        }
    }
}
