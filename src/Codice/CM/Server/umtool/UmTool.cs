/*
 * Runs the user-management tool. It sets the message language, then treats no arguments or a help
 * token as a request for the command table. Otherwise it looks up the first argument as a command
 * and runs that command with the remaining arguments. A failed lookup or any exception yields -1,
 * and otherwise the command's own result is returned. A successful command flagged as needing a
 * restart also prints the restart notice.
 */
using System;

namespace Codice.CM.Server.umtool
{
    public class UmTool
    {
        public static int Run(string[] args)
        {
            try
            {
                // Runs first so that every message below, the help table included, comes out in
                // the configured language.
                InitLocalization();

                if (!CheckArguments(args))
                    return -1;

                BaseCommand command = CommandManager.Get().GetCommand(args[0]);

                if (command == null)
                {
                    Console.WriteLine(UmToolLocalization.GetString(
                        UmToolLocalization.Name.UnknownCommand), args[0]);
                    return -1;
                }

                // Drops the command name; for example, ["lmfg", "devs"] runs the command with
                // ["devs"].
                string[] commandArgs = new string[args.Length - 1];
                Array.Copy(args, 1, commandArgs, 0, args.Length - 1);

                int res = command.Execute(commandArgs);

                // The notice appears only on success; a failed command prints no notice.
                if (command.RequiresServerRestart && res == 0)
                    Console.WriteLine(UmToolLocalization.GetString(
                        UmToolLocalization.Name.ServerRestartRequired));

                return res;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return -1;
            }
        }

        static void InitLocalization()
        {
            string language = null;

            try
            {
                language = ServerConf.Get().GetLanguage();
            }
            catch
            {
                // Any failure while reading the configured language falls back to an empty string,
                // which the localization maps to English.
                language = string.Empty;
            }

            UmToolLocalization.SetLanguage(language);
        }

        static bool CheckArguments(string[] args)
        {
            if (args.Length == 0)
            {
                ShowHelp();
                return false;
            }

            foreach (string helpConstant in helpConstants)
            {
                // The comparison ignores case, so "/HELP" or "-H" also show the help.
                if (string.Compare(helpConstant, args[0], true) == 0)
                {
                    ShowHelp();
                    return false;
                }
            }

            return true;
        }

        static void ShowHelp()
        {
            Console.WriteLine(UmToolLocalization.GetString(
                UmToolLocalization.Name.HelpIntroduction));

            string header = string.Format("{0}\t{1}",
                CommandWithName.Pretty(UmToolLocalization.GetString(
                    UmToolLocalization.Name.LongName), 20),
                CommandWithName.Pretty(UmToolLocalization.GetString(
                    UmToolLocalization.Name.ShortName), 4));

            // The separator is five characters longer than the header string, and that header
            // contains a tab.
            string separator = new string('-', header.Length + 5);

            Console.WriteLine(string.Format("{0}\n{1}", header, separator));

            foreach (CommandWithName command in CommandManager.Get().GetCommandList())
                Console.WriteLine(string.Format(
                    "{0}\t{1}",
                    command.PrettyLongName, command.PrettyShortName));

            Console.WriteLine(UmToolLocalization.GetString(UmToolLocalization.Name.HelpEnd));
        }

        static string[] helpConstants = new string[]{
            "?", "-?", "/help", "-h", "-help", "--help" };
    }
}
