/*
 * Parses name=value arguments into an option set whose only recognised name is --pwd. Parsing
 * stops at the first malformed or unknown argument and sets an error flag, which HasErrors
 * combines with a missing password.
 */
using System;

namespace AdminConsolePwd
{
    internal class UserOptions
    {
        internal static UserOptions Get(string[] arguments)
        {
            return new UserOptions(arguments);
        }

        internal bool HasErrors()
        {
            // With no arguments the flag stays false but AdminPass is null, so this still reports
            // an error.
            return mHasError || string.IsNullOrEmpty(AdminPass);
        }

        private UserOptions(
            string[] arguments)
        {
            foreach (string arg in arguments)
            {
                string[] splittedArg = arg.Split(ARGUMENT_SPLITTER);

                // A value containing '=' splits into more than two parts, so --pwd=a=b is
                // rejected.
                if ( splittedArg.Length != 2)
                {
                    mHasError = true;
                    break;
                }

                try
                {
                    StoreArgument(splittedArg[0], splittedArg[1]);
                }
                catch
                {
                    mHasError = true;
                    break;
                }
            }
        }

        void StoreArgument(
            string name,
            string value)
        {
            if (name == ARG_PASS)
            {
                AdminPass = value;
                return;
            }

            mHasError = true;
        }

        internal string AdminPass { get; private set; }
        bool mHasError;

        const char ARGUMENT_SPLITTER = '=';

        const string ARG_PASS = "--pwd";
    }
}
