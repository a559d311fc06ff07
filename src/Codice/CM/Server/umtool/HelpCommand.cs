/*
 * Prints the help text of the command named by its single argument, looking the name up through
 * CommandManager just as UmTool does before running a command. An unknown name is thrown as a
 * localized message, caught below, printed, and reported as ERROR.
 */
using System;

namespace Codice.CM.Server.umtool
{
    public class HelpCommand : BaseCommand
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
                BaseCommand command = CommandManager.Get().GetCommand(args[0]);

                if (command == null)
                {
                    // The {0} in the translation receives the name exactly as typed.
                    string strMessage = string.Format(
                        UmToolLocalization.GetString(
                            UmToolLocalization.Name.UnknownCommand), args[0]);

                    throw new Exception(strMessage);
                }

                Console.WriteLine(command.GetHelp());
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
            return UmToolLocalization.GetString(UmToolLocalization.Name.HelpHelp);
        }
    }
}
