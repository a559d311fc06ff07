/*
 * Runs a configured trigger. Paths starting with "webtrigger" go to an IWebTriggerClient, and
 * every other path is parsed as a command line and run as a local process. For processes, the
 * first token becomes the executable and the rest become arguments; "@name" variables are
 * substituted, backslashes and quotes are escaped, and arguments with spaces are re-quoted.
 * Slashes become the platform separator unless the text is an absolute URI. Web client errors and
 * nonzero exit codes are raised as before- or after-trigger exceptions, depending on the event
 * type. Cloud run modes reject local processes, except those prefixed "internaltrigger ".
 */
using System.IO;
using System.Linq;

using Codice.CM.Common;
using Codice.LogWrapper;

namespace Codice.CM.Triggers
{
    public static class TriggerProcess
    {
        public static void ExecuteTrigger(
            EnumTriggerEventType eventtype,
            TriggerInfo trigger,
            object rawInput,
            System.Collections.Generic.List<string> input,
            System.Collections.Generic.Dictionary<string, string> environmentVariables,
            System.Collections.Generic.Dictionary<string, string> plasticVariables,
            bool bFailOnMissing,
            int timeoutMilliseconds,
            TriggerRunner.RunBy runBy,
            IGetWebTriggerClient getWebTriggerClient,
            HumanReadableMessage humanReadableMessage)
        {
            // The check uses "webtrigger" without its trailing space, so typed forms such as
            // "webtrigger-slack " also match here.
            if (IsWebTrigger(trigger.Path))
            {
                ExecuteWebTrigger(eventtype, trigger, rawInput, input, environmentVariables,
                    plasticVariables, getWebTriggerClient, humanReadableMessage);
                return;
            }

            // CloudServer refuses every non-web trigger. CloudServerWithRegularTriggers allows
            // only paths carrying the "internaltrigger " prefix.
            if (runBy == TriggerRunner.RunBy.CloudServer ||
                (runBy == TriggerRunner.RunBy.CloudServerWithRegularTriggers && !IsRegularTriggerForCloud(trigger.Path)))
            {
                throw new System.Exception("Cloud server can only run webtriggers");
            }

            string triggerPath = trigger.Path;
            if (IsRegularTriggerForCloud(triggerPath))
            {
                // The prefix is stripped so that the remainder parses as an ordinary command line.
                triggerPath = GetCleanInternalCloudTriggerPath(triggerPath);
            }

            TriggerCommand cmd = ParseCommandArguments(triggerPath);
            // For example, the path "\"\"" yields the single token "\"\"", and stripping its
            // quotes leaves an empty executable.
            if (string.IsNullOrEmpty(cmd.Executable))
            {
                ThrowCmTriggerException(eventtype, trigger,  "ERROR_TRIGGER_EXCEPTION", string.Empty);
            }

            // The same Arguments array is rewritten in place, and the command comes back unchanged
            // when there are no variables.
            cmd = SolveAndEscapeVariablesForArguments(cmd, plasticVariables);

            NetProcess.Result result = NetProcess.Execute(
                cmd.Executable,
                cmd.GetArgumentsString(),
                trigger,
                input,
                environmentVariables,
                bFailOnMissing,
                timeoutMilliseconds);

            // Only a process that ran and returned a nonzero exit code raises; when ProcessRan is
            // false, the call simply returns.
            if (!result.ProcessRan)
                return;

            if (result.ExitCode == 0)
                return;

            ThrowCmTriggerException(eventtype, trigger, "ERROR_TRIGGER_RESULT", result.Output);
        }

        /// <summary>
        /// The trailing space is part of the prefix, so ExtractPayload and GetUriWithoutPrefix
        /// remove 11 characters in the untyped case.
        /// </summary>
        internal const string WEB_TRIGGER_PREFIX = "webtrigger ";
        internal const string PRIVATE_VARIABLE_PREFIX = "_private";

        /// <summary>
        /// Every typed prefix also starts with "webtrigger", so IsWebTrigger accepts all of them.
        /// </summary>
        private const string SLACK_WEB_TRIGGER_PREFIX = "webtrigger-slack ";
        private const string DISCORD_WEB_TRIGGER_PREFIX = "webtrigger-discord ";
        private const string EMAIL_WEB_TRIGGER_PREFIX = "webtrigger-email ";
        private const string LEGACY_UBA_WEB_TRIGGER_PREFIX = "webtrigger-uba ";
        private const string REGULAR_TRIGGER_IN_CLOUD_PREFIX = "internaltrigger ";
        private const char DOUBLE_QUOTE_SEPARATOR = '"';
        private const char SINGLE_QUOTE_SEPARATOR = '\'';
        private const char WHITESPACE_SEPARATOR = ' ';

        /// <summary>
        /// Typed prefixes are tested first. Any other path falls through to removing the length of
        /// "webtrigger ", whatever its actual prefix is.
        /// </summary>
        public static string ExtractPayload(string triggerPath)
        {
            if (IsSlackWebTrigger(triggerPath))
            {
                return triggerPath.Substring(SLACK_WEB_TRIGGER_PREFIX.Length);
            }

            if (IsDiscordWebTrigger(triggerPath))
            {
                return triggerPath.Substring(DISCORD_WEB_TRIGGER_PREFIX.Length);
            }

            if (IsEmailWebTrigger(triggerPath))
            {
                return triggerPath.Substring(EMAIL_WEB_TRIGGER_PREFIX.Length);
            }

            return triggerPath.Substring(WEB_TRIGGER_PREFIX.Length);
        }

        /// <summary>
        /// IsWebTrigger matches any web trigger kind, while IsUntypedWebTrigger requires exactly
        /// "webtrigger " with its space.
        /// </summary>
        public static bool IsWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                   triggerPath.StartsWith(WEB_TRIGGER_PREFIX.TrimEnd(), System.StringComparison.InvariantCulture);
        }

        public static bool IsUntypedWebTrigger(string triggerPath) {
            return !string.IsNullOrEmpty(triggerPath) &&
                   triggerPath.StartsWith(WEB_TRIGGER_PREFIX, System.StringComparison.InvariantCulture);
        }

        public static bool IsSlackWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                    triggerPath.StartsWith(SLACK_WEB_TRIGGER_PREFIX, System.StringComparison.InvariantCulture);
        }

        public static bool IsDiscordWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                    triggerPath.StartsWith(DISCORD_WEB_TRIGGER_PREFIX, System.StringComparison.InvariantCulture);
        }

        public static bool IsEmailWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                triggerPath.StartsWith(EMAIL_WEB_TRIGGER_PREFIX, System.StringComparison.InvariantCulture);
        }

        public static bool IsRegularTriggerForCloud(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                    triggerPath.StartsWith(REGULAR_TRIGGER_IN_CLOUD_PREFIX, System.StringComparison.InvariantCulture);
        }

        /// <summary>
        /// The text after the prefix must be an absolute URI as written; "@" variables are not
        /// substituted first.
        /// </summary>
        public static bool IsValidURI(string uri)
        {
            if (!IsWebTrigger(uri)) return false;

            return System.Uri.TryCreate(GetUriWithoutPrefix(uri), System.UriKind.Absolute, out _);
        }

        public static string GetUriWithoutPrefix(string triggerPath)
        {
            if (IsSlackWebTrigger(triggerPath))
            {
                return triggerPath.Substring(SLACK_WEB_TRIGGER_PREFIX.Length);
            }

            if (IsDiscordWebTrigger(triggerPath))
            {
                return triggerPath.Substring(DISCORD_WEB_TRIGGER_PREFIX.Length);
            }

            if (IsEmailWebTrigger(triggerPath))
            {
                return triggerPath.Substring(EMAIL_WEB_TRIGGER_PREFIX.Length);
            }

            return triggerPath.Substring(WEB_TRIGGER_PREFIX.Length);
        }

        /// <summary>
        /// The path must start with the internal prefix, because its length is removed blindly;
        /// callers check IsRegularTriggerForCloud first.
        /// </summary>
        public static string GetCleanInternalCloudTriggerPath(string triggerPath)
        {
            return triggerPath.Substring(REGULAR_TRIGGER_IN_CLOUD_PREFIX.Length);
        }

        private static bool IsLegacyUbaWebTrigger(string triggerPath)
        {
            return !string.IsNullOrEmpty(triggerPath) &&
                   triggerPath.StartsWith(LEGACY_UBA_WEB_TRIGGER_PREFIX, System.StringComparison.InvariantCulture);
        }

        /// <summary>
        /// The client is chosen from the full trigger path, while the URI it receives has the
        /// prefix removed and "@" variables substituted.
        /// </summary>
        private static void ExecuteWebTrigger(
            EnumTriggerEventType eventtype,
            TriggerInfo trigger,
            object rawInput,
            System.Collections.Generic.List<string> input,
            System.Collections.Generic.Dictionary<string, string> environmentVariables,
            System.Collections.Generic.Dictionary<string, string> plasticVariables,
            IGetWebTriggerClient getWebTriggerClient,
            HumanReadableMessage humanReadableMessage)
        {
            int startMs = System.Environment.TickCount;

            // Legacy "webtrigger-uba " triggers return before the timed block, so they are neither
            // executed nor logged.
            if (IsLegacyUbaWebTrigger(trigger.Path))
            {
                return;
            }

            string sUri = ReplaceVariables(
                GetUriWithoutPrefix(trigger.Path),
                plasticVariables);

            try
            {
                getWebTriggerClient.Get(trigger.Path)
                    .ExecuteTrigger(sUri, environmentVariables, plasticVariables, rawInput, input, humanReadableMessage);
            }
            catch (System.Exception ex)
            {
                // Any client failure, including a non-success HTTP status, is logged and turned
                // into an ERROR_TRIGGER_RESULT trigger exception.
                mLog.ErrorFormat("Unable to run webtrigger {0} {1}-{2}: {3}",
                        trigger.Name,
                        eventtype,
                        trigger.Type,
                        ex.Message);

                ThrowCmTriggerException(eventtype, trigger, "ERROR_TRIGGER_RESULT", ex.Message);
            }
            finally
            {
                // The duration is logged on both success and failure, as a TickCount difference in
                // milliseconds.
                mLog.InfoFormat("ExecuteWebTrigger: {0}-{1}. name:{2}. Took: {3} ms",
                    eventtype,
                    trigger.Type,
                    trigger.Name,
                    System.Environment.TickCount - startMs);
            }
        }

        private static void ThrowCmTriggerException(EnumTriggerEventType eventtype, TriggerInfo trigger, string messageKey, string output)
        {
            // The exception type follows the eventtype argument, but the message arguments use
            // trigger.EventType; the order of event type, trigger type, name and output forms the
            // message parameters.
            if (eventtype == EnumTriggerEventType.before)
            {
                throw new CmBeforeTriggerException(
                    messageKey,
                    new object[] { trigger.EventType.ToString(), trigger.Type.ToString(), trigger.Name, output });
            }

            throw new CmAfterTriggerException(
                messageKey,
                new object[] { trigger.EventType.ToString(), trigger.Type.ToString(), trigger.Name, output });
        }

        /// <summary>
        /// Replaces the variables @xxx with the corresponding values stored in the
        /// Dictionary and escapes the arguments for special characters like backslash.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="plasticVariables">The variables.</param>
        /// <returns>A new command with the variables replaced and escaped.</returns>
        public static TriggerCommand SolveAndEscapeVariablesForArguments(TriggerCommand cmd, System.Collections.Generic.Dictionary<string, string> plasticVariables)
        {
            if (plasticVariables == null || plasticVariables.Count == 0)
                return cmd;

            string sCommand = ReplaceVariables(cmd.Executable, plasticVariables);
            // The executable gets variable substitution and separator conversion but no escaping
            // or quoting.
            sCommand = GetPlatformSpecificString(sCommand);

            string[] sArgs = cmd.Arguments;

            for (int i = 0; i < sArgs.Length; i++)
            {
                sArgs[i] = ReplaceAndEscapeVariables(sArgs[i], plasticVariables);

                // An argument is wrapped in double quotes when substitution leaves spaces in it
                // and it is not already quoted.
                if (NeedsQuotes(sArgs[i], DOUBLE_QUOTE_SEPARATOR))
                {
                    sArgs[i] = DOUBLE_QUOTE_SEPARATOR.ToString() + sArgs[i] + DOUBLE_QUOTE_SEPARATOR.ToString();
                }
            }

            return new TriggerCommand(sCommand, sArgs);
        }

        static string ReplaceAndEscapeVariables(string argument, System.Collections.Generic.Dictionary<string, string> plasticVariables)
        {
            bool bIsUri = System.Uri.IsWellFormedUriString(
                ReplaceVariables(argument, plasticVariables), System.UriKind.Absolute);

            System.Collections.Generic.Dictionary<string, string> escapedVariables =
                new System.Collections.Generic.Dictionary<string, string>(plasticVariables.Count);
            foreach (System.Collections.Generic.KeyValuePair<string, string> item in plasticVariables)
            {
                string value = item.Value;
                if (value != null && !bIsUri)
                    value = ToPlatformSeparators(value);

                // Keys starting with "_private" are still copied, but ReplaceVariables skips them.
                escapedVariables[item.Key] = EscapeArgumentValue(value);
            }

            // Separators are converted in the argument text before substitution, so backslashes
            // added by EscapeArgumentValue are not turned into '/' on platforms where that is the
            // separator.
            return ReplaceVariables(bIsUri ? argument : ToPlatformSeparators(argument), escapedVariables);
        }

        static string ToPlatformSeparators(string text)
        {
            return text
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Applies command-line backslash rules. A run of n backslashes before a double quote
        /// becomes 2n+1 backslashes, so a\"b becomes a\\\"b. A trailing run is doubled so that it
        /// cannot escape a closing quote, so dir\ becomes dir\\. Any other backslashes stay as they
        /// are.
        /// </summary>
        static string EscapeArgumentValue(string value)
        {
            if (value == null)
                return null;

            System.Text.StringBuilder result = new System.Text.StringBuilder(value.Length);
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == DOUBLE_QUOTE_SEPARATOR)
                    result.Append('\\', backslashes * 2 + 1);
                else
                    result.Append('\\', backslashes);

                result.Append(c);
                backslashes = 0;
            }

            result.Append('\\', backslashes * 2);
            return result.ToString();
        }

        static string ReplaceVariables(string argument, System.Collections.Generic.Dictionary<string, string> plasticVariables)
        {
            if (argument.IndexOf('@') < 0)
                return argument;

            string replacedArguments = argument;
            foreach (System.Collections.Generic.KeyValuePair<string, string> item in plasticVariables)
            {
                if (item.Key.StartsWith(PRIVATE_VARIABLE_PREFIX))
                    continue;

                replacedArguments = replacedArguments.Replace("@" + item.Key, item.Value);
            }

            return replacedArguments;
        }

        /// <summary>
        /// The fields cannot be reassigned, but Arguments is a shared array that
        /// SolveAndEscapeVariablesForArguments edits in place.
        /// </summary>
        public class TriggerCommand
        {
            public readonly string Executable;
            public readonly string[] Arguments;

            internal TriggerCommand(string executable, string[] arguments)
            {
                Executable = executable;
                Arguments = arguments;
            }

            public string GetArgumentsString()
            {
                // Arguments are joined with single spaces, so any needed quoting must already be
                // part of each argument.
                return string.Join(WHITESPACE_SEPARATOR.ToString(), Arguments);
            }
        }

        /// <summary>
        /// Our UI builds the command line arguments by joining all the arguments in a string.
        /// If an argument contains whitespace it is surrounded by double quotes "this is an argument with double quotes"
        /// If an argument contains double quotes it is surrounded by single quotes 'this is an argument with single quotes'
        /// We need to split this arguments in a string array to call each command correctly.
        /// The executable is the first
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        public static TriggerCommand ParseCommandArguments(string commandLine)
        {
            char[] parmChars = commandLine.ToCharArray();
            bool bInSingleQuote = false;
            bool bInDoubleQuote = false;

            // The scan tracks whether it is inside single or double quotes, each kind being
            // literal inside the other. It replaces only unquoted spaces with '\n' as a split
            // marker and keeps the quote characters in the tokens. For example, cmd "a b" 'c"d'
            // splits into cmd, "a b" and 'c"d'.
            for (int index = 0; index < parmChars.Length; index++)
            {
                if (parmChars[index] == DOUBLE_QUOTE_SEPARATOR && !bInSingleQuote)
                    bInDoubleQuote = !bInDoubleQuote;
                if (parmChars[index] == SINGLE_QUOTE_SEPARATOR && !bInDoubleQuote)
                    bInSingleQuote = !bInSingleQuote;
                if (!bInDoubleQuote && !bInSingleQuote && parmChars[index] == WHITESPACE_SEPARATOR)
                    parmChars[index] = '\n';
            }

            // Newlines already present in the command line also split tokens, and runs of
            // separators produce no empty tokens.
            string[] sArgs = (new string(parmChars)).Split('\n',
                System.StringSplitOptions.RemoveEmptyEntries);

            // Continuing the example, 'c"d' becomes "c\"d", while "a b" is left as it is.
            UnifyEscapeQuotationAndPlatformSpecifics(sArgs);

            // Only the executable loses its surrounding double quotes here; its inner text is not
            // unescaped.
            if (IsQuotedBy(sArgs[0], DOUBLE_QUOTE_SEPARATOR)) {
                sArgs[0] = sArgs[0].Substring(1, sArgs[0].Length - 2);
            }

            return new TriggerCommand(
                sArgs[0],
                (from arg in sArgs.Skip(1) select arg).ToArray());
        }

        /// <summary>
        /// Only single-quoted tokens change: their quotes become double quotes, separators are
        /// converted, and the inner text is escaped. Double-quoted tokens keep their text
        /// unchanged.
        /// </summary>
        private static void UnifyEscapeQuotationAndPlatformSpecifics(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (IsQuotedBy(arg, SINGLE_QUOTE_SEPARATOR))
                {
                    char[] chars = arg.ToCharArray();
                    chars[0] = DOUBLE_QUOTE_SEPARATOR;
                    chars[chars.Length - 1] = DOUBLE_QUOTE_SEPARATOR;

                    string quoted = GetPlatformSpecificString(new string(chars));
                    // A lone "'" token turns into a single '"' of length 1, so there is no inner
                    // text to escape.
                    if (quoted.Length > 1)
                        quoted = DOUBLE_QUOTE_SEPARATOR.ToString() +
                            EscapeArgumentValue(quoted.Substring(1, quoted.Length - 2)) +
                            DOUBLE_QUOTE_SEPARATOR.ToString();

                    args[i] = quoted;
                }
            }
        }

        /// <summary>
        /// An empty string is not quoted. A single quote character on its own counts as quoted.
        /// </summary>
        static bool IsQuotedBy(string arg, char quoteSymbol)
        {
            return arg.Length > 0 && arg[0] == quoteSymbol && arg[arg.Length-1] == quoteSymbol;
        }

        static bool NeedsQuotes(string arg, char quoteSymbol)
        {
            // If the argument is already delimited skip it
            if (IsQuotedBy(arg, quoteSymbol))
                return false;

            // Only the space character counts as whitespace here; tabs do not trigger quoting.
            return arg.IndexOf(WHITESPACE_SEPARATOR) > -1;
        }

        /// <summary>
        /// Performs the same conversion as ToPlatformSeparators, except that absolute well-formed
        /// URIs are returned untouched.
        /// </summary>
        public static string GetPlatformSpecificString(string path)
        {
            if (System.Uri.IsWellFormedUriString(path, System.UriKind.Absolute))
                return path;

            return path
                .Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The logger is shared by all calls of this static class.
        /// </summary>
        private static readonly ILog mLog = LogManager.GetLogger("TriggerProcess");
    }
}
