/*
 * Parses command-line arguments given as flag and value pairs, such as '--name value', into
 * read-only properties. The constructor only stores the array, and nothing is read until Parse
 * runs, so every property stays null or false before that. Parse returns false on empty input or
 * when a flag lacks a usable value, and true otherwise. ShowUsage tells the caller to print help
 * instead of running.
 */
namespace PolarionPlug
{
    internal class PlugArguments
    {
        /// <summary>
        /// Raw arguments kept from the constructor until Parse reads them.
        /// </summary>
        private string[] mArgs;

        private string mBotName;
        private string mApiKey;
        private string mOrganization;
        private string mConfigFilePath;
        private string mWebSocketUrl;
        private string mBasePath;
        /// <summary>
        /// Set when no arguments are given and when a help flag is seen.
        /// </summary>
        private bool mShowUsage;

        #region ARGUMENTS_NAMES

        private const string WEB_SOCKET_URL_ARG = "--server";
        private const string BOT_NAME_ARG = "--name";
        private const string API_KEY_ARG = "--apikey";
        private const string ORGANIZATION_KEY_ARG = "--organization";
        private const string CONFIG_FILE_ARG = "--config";
        private const string BASEPATH_ARG = "--basepath";

        /// <summary>
        /// Matched exactly and case-sensitively; any of these, wherever it appears, ends parsing
        /// with success.
        /// </summary>
        private static string[] VALID_HELP_ARGS = new string[] { "--help", "-h", "--?", "-?" };
        /// <summary>
        /// Used to spot a flag that was taken as another flag's value, as in '--name --server',
        /// which counts as a missing value.
        /// </summary>
        private static string[] VALID_ARGS_NAMES = new string[]
        {
            WEB_SOCKET_URL_ARG, // Server
            BOT_NAME_ARG, // Name
            API_KEY_ARG, // ApiKey
            CONFIG_FILE_ARG, // Config File
            BASEPATH_ARG // BasePath
        };

        #endregion

        #region ARGUMENTS

        internal bool ShowUsage
        {
            get
            {
                return mShowUsage;
            }
        }

        internal string WebSocketUrl
        {
            get
            {
                return mWebSocketUrl;
            }
        }

        internal string BotName
        {
            get
            {
                return mBotName;
            }
        }

        internal string ApiKey
        {
            get
            {
                return mApiKey;
            }
        }

        internal string Organization
        {
            get
            {
                return mOrganization;
            }
        }


        internal string ConfigFilePath
        {
            get
            {
                return mConfigFilePath;
            }
        }

        internal string BasePath
        {
            get
            {
                return mBasePath;
            }
        }

        #endregion

        #region INTERNAL_METHODS

        internal PlugArguments(string[] args)
        {
            mArgs = args;
        }

        internal bool Parse()
        {
            return LoadArguments(mArgs);
        }

        #endregion

        #region PRIVATE_METHODS

        private bool LoadArguments(string[] args)
        {
            // No arguments counts as a failure, but it still asks for usage to be shown.
            if ((args == null) || (args.Length == 0))
            {
                mShowUsage = true;
                return false;
            }

            bool isArgumentsValid = true;
            for (int i = 0; i < args.Length; ++i)
            {
                // A failed value read is acted on at the start of the next pass, which ends the
                // loop. A failure on the last pair falls through to the final return instead.
                if (!isArgumentsValid)
                {
                    return false;
                }

                // A null element is skipped rather than treated as an error.
                if (args[i] == null)
                {
                    continue;
                }

                // Help takes priority and returns true at once, even if later arguments are
                // malformed; values already read stay set.
                if (IsUsageArgument(args[i]))
                {
                    mShowUsage = true;
                    return true;
                }

                // Tokens that match no flag, including stray values, are ignored.
                if (args[i] == WEB_SOCKET_URL_ARG)
                {
                    // The pre-increment consumes the value, so the loop's own increment moves on
                    // to the next flag; for ['--name','bot','--apikey','k'], indices 1 and 3 are
                    // read as values.
                    isArgumentsValid = ReadArgumentValue(args, ++i, out mWebSocketUrl);
                }
                else if (args[i] == BOT_NAME_ARG)
                {
                    isArgumentsValid = ReadArgumentValue(args, ++i, out mBotName);
                }
                else if (args[i] == API_KEY_ARG)
                {
                    isArgumentsValid = ReadArgumentValue(args, ++i, out mApiKey);
                }
                else if (args[i] == ORGANIZATION_KEY_ARG)
                {
                    isArgumentsValid = ReadArgumentValue(args, ++i, out mOrganization);
                }
                else if (args[i] == CONFIG_FILE_ARG)
                {
                    isArgumentsValid = ReadArgumentValue(args, ++i, out mConfigFilePath);
                }
                else if (args[i] == BASEPATH_ARG)
                {
                    isArgumentsValid = ReadArgumentValue(args, ++i, out mBasePath);
                }
            }

            return isArgumentsValid;
        }

        private bool ReadArgumentValue(string[] args, int argIndex, out string value)
        {
            // Assigned before any exit so the out parameter is always set; a missing value leaves
            // the property as an empty string, not null.
            value = string.Empty;

            // A flag in the last position has no value; for example, ['--config'] fails here.
            if (argIndex >= args.Length)
            {
                return false;
            }

            // Trimming happens before the comparison, so ' --server ' is also rejected as a value.
            value = args[argIndex].Trim();
            foreach (string validArgName in VALID_ARGS_NAMES)
            {
                if (value.Equals(validArgName))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsUsageArgument(string argument)
        {
            foreach (string validArg in VALID_HELP_ARGS)
            {
                if (argument == validArg)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
