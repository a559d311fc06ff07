/*
 * Lists the names of the members of the group given as the single argument, one per line, with the
 * lookup reading both the users file and the groups file. Any exception from the lookup prints its
 * message and returns ERROR.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Server.UpProvider;

namespace Codice.CM.Server.umtool
{
    public class ListGroupMembersCommand : BaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 1))
            {
                Console.WriteLine(GetHelp());
                return ERROR;
            }

            try
            {
                foreach (SecurityMember member in UserGroupManagement.GetGroupMembers(
                    args[0], mUsersFile, mGroupsFile))
                    Console.WriteLine(member.Name);

                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return ERROR;
            }
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(UmToolLocalization.Name.HelpListGroupMembers);
        }
    }
}
