/*
 * Base types for the user-management commands: each command implements Execute and GetHelp, checks
 * its arguments with CheckArguments, and gets the users and groups file paths from the provider
 * configuration when it is constructed.
 */
using Codice.CM.Server.UpProvider;

namespace Codice.CM.Server.umtool
{
    public abstract class BaseCommand
    {
        public abstract int Execute(string[] args);

        public abstract string GetHelp();

        /// <summary>
        /// Fails on a count mismatch or any empty argument, for example ["a", ""] with 2 expected.
        /// </summary>
        public virtual bool CheckArguments(string[] args, int expectedNumberOfArguments)
        {
            if (expectedNumberOfArguments != args.Length)
                return false;

            foreach (string arg in args)
                if (arg == "")
                    return false;

            return true;
        }

        public virtual bool RequiresServerRestart
        {
            get { return false; }
        }

        /// <summary>
        /// Field initializers, so each command reads both paths once when it is created.
        /// </summary>
        protected string mUsersFile = ProviderConfiguration.GetUsersFile();

        protected string mGroupsFile = ProviderConfiguration.GetGroupsFile();

        protected const int ERROR = -1;
    }

    public abstract class RequireServerRestartBaseCommand : BaseCommand
    {
        public override bool RequiresServerRestart { get { return true; } }
    }
}
