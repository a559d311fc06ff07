/*
 * Splits a command line into three parts: an optional subcommand, the raw arguments that follow
 * it, and a dictionary of the options that come before it. The first argument equal to one of the
 * subcommand constants becomes the subcommand. Every later argument is collected unparsed, even if
 * it looks like an option or another subcommand name. Earlier options are stored as name/value
 * pairs, with the placeholder value "notused" when there is no '='. The mode properties then
 * answer questions only from that option dictionary, combined with a platform check.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Daemon
{
    public class ServerArguments
    {
        public const string CONFIGURE_SUBCOMMAND = "configure";
        public const string GET_SECURITY_CONFIG_SUBCOMMAND = "getsecurityconfig";
        public const string SHELL_SUBCOMMAND = "shell";
        public const string PROXY_SUBCOMMAND = "proxy";
        public const string UMTOOL_SUBCOMMAND = "umtool";
        public const string LAUNCH_WEBADMIN_SUBCOMMAND = "webadmin";
        public const string JET_CONVERT_BLOB_CLOUD_SUBCOMMAND = "jetconvert";
        public const string UPGRADE_CONF_FROM_MONO_BINARIES = "upgradeconf";
        public const string ADMIN_PWD_SUBCOMMAND = "adminpwd";
        public const string AUTH_TOKEN_SUBCOMMAND = "authtoken";
        public const string JETTOOL_SUBCOMMAND = "jettool";
        public const string AUTH_MODE_TRANSLATOR_SUBCOMMAND = "authmodetranslator";

        public ServerArguments(string[] cmdArgs)
        {
            // A null array leaves the subcommand null and both collections empty.
            if (cmdArgs == null)
                return;

            foreach (string arg in cmdArgs)
            {
                // Once a subcommand is set, IsSubcommand is no longer consulted, so "shell
                // configure" yields subcommand "shell" with argument "configure".
                if (string.IsNullOrEmpty(mSubcommand) && IsSubcommand(arg))
                {
                    mSubcommand = arg;
                    continue;
                }

                if (!string.IsNullOrEmpty(mSubcommand))
                {
                    mSubcommandArgs.Add(arg);
                    continue;
                }

                // Dictionary.Add throws ArgumentException when the same option name appears twice
                // before the subcommand, for example "--console --console".
                if (arg.IndexOf("=") != -1)
                {
                    // Split cuts at every '=', and only the first two pieces are kept, so "a=b=c"
                    // stores "a" with value "b", and "a=" stores an empty value.
                    string[] NameValue = arg.Split('=');
                    mArguments.Add(NameValue[0], NameValue[1]);
                    continue;
                }

                mArguments.Add(arg, "notused");
            }
        }

        public string Subcommand { get { return mSubcommand; } }
        /// <summary>
        /// Each call returns a new array built from the list.
        /// </summary>
        public string[] SubcommandArguments { get { return mSubcommandArgs.ToArray(); } }

        public bool ShowHelp
        {
            get
            {
                return Exists("--help") || Exists("-h") || Exists("-?");
            }
        }

        public bool RunAsService
        {
            get
            {
                // With no options at all the process runs as a service. Subcommand arguments never
                // count here because they are not in the dictionary: for example, "--foo" gives
                // true and "--console" gives false.
                if (mArguments.Keys.Count == 0)
                    return true;

                if (Exists("--console") || Exists("--testmode"))
                    return false;

                return true;
            }
        }

        public bool RunAsDaemon
        {
            get
            {
                // The daemon flag only has an effect off Windows, while the tray flag below only
                // has an effect on Windows.
                if (IsWindows())
                    return false;

                return Exists("--daemon");
            }
        }

        public bool RunTrayIcon
        {
            get
            {
                if (!IsWindows())
                    return false;

                return Exists("--tray");
            }
        }

        public bool Exists(string argument)
        {
            // Uses the dictionary's default comparer, so matching is exact and case-sensitive.
            return mArguments.ContainsKey(argument);
        }

        public string GetArgumentValue(string argumentKey)
        {
            string value;
            // Returns null for absent options and "notused" for options given without '='.
            if (mArguments.TryGetValue(argumentKey, out value))
                return value;

            return null;
        }

        public static bool IsWindows()
        {
            PlatformID platform = Environment.OSVersion.Platform;
            return platform == PlatformID.Win32NT ||
                   platform == PlatformID.Win32S ||
                   platform == PlatformID.Win32Windows ||
                   platform == PlatformID.WinCE;
        }

        static bool IsSubcommand(string argument)
        {
            // Exact, case-sensitive comparison against each subcommand constant.
            return argument == CONFIGURE_SUBCOMMAND ||
                   argument == GET_SECURITY_CONFIG_SUBCOMMAND ||
                   argument == SHELL_SUBCOMMAND ||
                   argument == PROXY_SUBCOMMAND ||
                   argument == LAUNCH_WEBADMIN_SUBCOMMAND ||
                   argument == UMTOOL_SUBCOMMAND ||
                   argument == JET_CONVERT_BLOB_CLOUD_SUBCOMMAND ||
                   argument == ADMIN_PWD_SUBCOMMAND ||
                   argument == UPGRADE_CONF_FROM_MONO_BINARIES ||
                   argument == AUTH_TOKEN_SUBCOMMAND ||
                   argument == JETTOOL_SUBCOMMAND ||
                   argument == AUTH_MODE_TRANSLATOR_SUBCOMMAND;
        }

        readonly string mSubcommand;
        readonly Dictionary<string, string> mArguments = new Dictionary<string, string>();
        readonly List<string> mSubcommandArgs = new List<string>();
    }
}
