/*
 * Resets one user's password, taking the user name and the new password twice, either as three
 * arguments or, with no arguments, through console prompts. The two copies must match before
 * UserGroupManagement.ResetUserPassword applies the change against the users file. Success prints
 * a confirmation and returns 0, while any exception prints its message and returns ERROR.
 */
using System;

using Codice.Client.Common;

using Codice.CM.Server.UpProvider;

namespace Codice.CM.Server.umtool
{
    public class ChangeUserPasswordCommand : RequireServerRestartBaseCommand
    {
        /// <summary>
        /// Plain holder for the three values read, whichever way they were gathered.
        /// </summary>
        class UserCredentials
        {
            internal string UserName;
            internal string NewPassword;
            internal string RepeatedNewPassword;
        }

        public override int Execute(string[] args)
        {
            // Only the three-argument and no-argument forms go on; for example, two arguments
            // print the help text and return ERROR.
            if (!CheckArguments(args, 3) && !CheckArguments(args, 0))
            {
                Console.WriteLine(GetHelp());
                return ERROR;
            }

            try
            {
                UserCredentials userCredentials = ReadUserCredentials(args);

                // Ordinal string comparison; a mismatch stops here before the users file is
                // touched.
                if (userCredentials.NewPassword != userCredentials.RepeatedNewPassword)
                {
                    Console.WriteLine(UmToolLocalization.GetString(
                        UmToolLocalization.Name.PasswordMismatch));
                    return ERROR;
                }

                // Passes the repeated copy, which equals NewPassword once the check above has
                // passed.
                UserGroupManagement.ResetUserPassword(
                    userCredentials.UserName, userCredentials.RepeatedNewPassword, mUsersFile);

                Console.WriteLine(UmToolLocalization.GetString(
                    UmToolLocalization.Name.ResetOk));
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
            return UmToolLocalization.GetString(UmToolLocalization.Name.HelpChangeUserPassword);
        }

        UserCredentials ReadUserCredentials(string[] args)
        {
            // The length selects the mode: three arguments are taken by position, and anything
            // else goes interactive, which after the check in Execute can only be zero arguments.
            if (args.Length == 3)
                return ReadUserPasswordConfigFromArguments(args);

            return ReadInteractiveUserPassword();
        }

        UserCredentials ReadUserPasswordConfigFromArguments(string[] args)
        {
            UserCredentials result = new UserCredentials();
            result.UserName = args[0];
            result.NewPassword = args[1];
            result.RepeatedNewPassword = args[2];

            return result;
        }

        UserCredentials ReadInteractiveUserPassword()
        {
            IConsoleReader consoleReader = ReadersFactory.GetConsoleReader(null);
            UserCredentials result = new UserCredentials();

            result.UserName = CM.ConfigureHelper.ConfigureHelper.GetValue(
                UmToolLocalization.GetString(
                    UmToolLocalization.Name.Username),
                    false, false, consoleReader);

            result.NewPassword = CM.ConfigureHelper.ConfigureHelper.GetValue(
                 UmToolLocalization.GetString(
                    UmToolLocalization.Name.NewPassword),
                    false, true, consoleReader);

            // Ends the line after the password prompt so that the next prompt starts on its own
            // line.
            Console.WriteLine();

            result.RepeatedNewPassword = CM.ConfigureHelper.ConfigureHelper.GetValue(
                UmToolLocalization.GetString(
                    UmToolLocalization.Name.RepeatNewPassword),
                    false, true, consoleReader);

            Console.WriteLine();

            return result;
        }
    }
}
