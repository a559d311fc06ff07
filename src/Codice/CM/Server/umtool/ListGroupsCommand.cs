/*
 * Prints every group name from the groups file, one per line, and accepts no arguments. Any
 * exception from the read prints its message and returns ERROR.
 */
using System;

using Codice.CM.Server.UpProvider;

namespace Codice.CM.Server.umtool
{
    public class ListGroupsCommand : BaseCommand
    {
        public override int Execute(string[] args)
        {
            if (!CheckArguments(args, 0))
            {
                Console.WriteLine(GetHelp());
                return ERROR;
            }

            try
            {
                // Names are printed as the enumeration yields them, so a failure partway through
                // leaves the earlier lines on the console before ERROR is returned.
                foreach (string username in UserGroupManagement.GetGroups(null, mGroupsFile))
                    Console.WriteLine(username);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return ERROR;
            }

            return 0;
        }

        public override string GetHelp()
        {
            return UmToolLocalization.GetString(UmToolLocalization.Name.HelpListGroups);
        }
    }
}
