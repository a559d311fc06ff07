/*
 * Wraps the server command-line arguments and adds a check for the "--testmode" flag.
 */
using Codice.CM.Daemon;

namespace Codice.CM.Loader
{
    internal class LoaderArguments : ServerArguments
    {
        internal LoaderArguments(string[] cm_args)
            : base(cm_args) { }

        internal bool RunOnSmokeTestMode { get { return Exists("--testmode"); } }
    }
}
