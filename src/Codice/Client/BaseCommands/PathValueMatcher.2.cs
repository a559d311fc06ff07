/*
 * Loads rule lines from a file, each pairing a rule with a value, and files each rule under one
 * kind: extension, wildcard pattern, full path or file name. MatchedValue then looks up a file's
 * full path, then its name, then its extension, and finally tests the wildcard patterns. The first
 * rule read for a key wins. String lookups use the platform path comparer, and wildcard patterns
 * follow the file system's case sensitivity.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Codice.CM.Common.Matcher;
using Codice.Client.Common;
using Codice.LogWrapper;

namespace Codice.Client.BaseCommands
{
    public class PathValueMatcher
    {
        /// <summary>
        /// Returned whenever no rule matches.
        /// </summary>
        public static readonly string NOT_MATCHED_VALUE = string.Empty;
        static readonly char[] PATH_WILDCARDS = new char[] { '?', '*' };
        static readonly char[] PATH_SEPARATORS = new char[] { '/', '\\' };
        static readonly ILog mLog = LogManager.GetLogger("filters");

        public PathValueMatcher(IPathValueLineParser lineParser)
        {
            mLineParser = lineParser;
        }

        /// <summary>
        /// A missing file is ignored; a read error is logged and stops loading but keeps the rules
        /// already parsed.
        /// </summary>
        public void LoadPatternsFile(string patternsFilePath)
        {
            if (!File.Exists(patternsFilePath))
                return;

            StreamReader reader = new StreamReader(patternsFilePath);
            try
            {
                string textLine;
                while ((textLine = reader.ReadLine()) != null) {
                    ParseLine(textLine);
                }
            }
            catch (System.Exception e)
            {
                mLog.ErrorFormat("Error reading filter file: {0}, {1}", patternsFilePath, e.Message);
                mLog.DebugFormat("Error reading filter file: {0}", e.StackTrace);
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// An exact full-path rule beats a name rule, which beats an extension rule, which beats
        /// any wildcard rule matched against the full path.
        /// </summary>
        public string MatchedValue(string fullPath, string fileName, string ext)
        {
            string result;
            if (TryGetKeyFromDictionary(mCustomPaths, fullPath, out result))
                return result;
            if (TryGetKeyFromDictionary(mCustomNames, fileName, out result))
                return result;
            if (TryGetKeyFromDictionary(mCustomExtensions, ext, out result))
                return result;
            return GetKeyFromCustomRegex(fullPath);
        }

        /// <summary>
        /// Consults only extension rules.
        /// </summary>
        internal string MatchedValueForExtension(string ext)
        {
            string result;
            if (!TryGetKeyFromDictionary(mCustomExtensions, ext, out result))
            {
                return NOT_MATCHED_VALUE;
            }

            return result;
        }

        void ParseLine(string line)
        {
            // Only leading whitespace is trimmed, so an indented line starting with '#' is still a
            // comment.
            line = line.TrimStart();

            if (line == string.Empty)
                return;

            if (line[0] == '#')
                return;

            RuleValuePair pair = mLineParser.ParseLine(line);

            if (RuleValuePair.IsParseError(pair))
            {
                mLog.WarnFormat("PathValueMatcher: Error parsing line: {0}", line);
                return;
            }

            if (IsExtensionRule(pair.Rule))
            {
                AddToDictionary<string>(mCustomExtensions, pair.Rule, pair.Value);
                return;
            }

            if (IsRegExpRule(pair.Rule))
            {
                AddRegExpRule(pair.Rule, pair.Value);
                return;
            }

            if (IsPathRule(pair.Rule))
            {
                AddPathRule(pair.Rule, pair.Value);
                return;
            }

            AddToDictionary<string>(mCustomNames, pair.Rule, pair.Value);
        }

        bool IsPathRule(string rule)
        {
            return rule.IndexOfAny(PATH_SEPARATORS) != -1;
        }

        bool IsRegExpRule(string rule)
        {
            return rule.IndexOfAny(PATH_WILDCARDS) != -1;
        }

        bool IsExtensionRule(string rule)
        {
            // The rule is non-empty here because IsParseError rejects empty rules.
            return rule[0] == '.';
        }

        void AddRegExpRule(string rule, string value)
        {
            string pattern = PatternGenerator.GetPatternFromWildCardPath(rule);

            Regex regex = null;

            // Case sensitivity follows the file system's.
            if (PathHelper.IsCaseInsensitiveFs())
                regex = new Regex(pattern, RegexOptions.IgnoreCase);
            else
                regex = new Regex(pattern);

            // Each new Regex is a distinct key, so the duplicate check does not drop repeated
            // wildcard text.
            AddToDictionary<Regex>(mCustomRegexs, regex, value);
        }

        void AddPathRule(string rule, string value)
        {
            AddToDictionary<string>(mCustomPaths, rule, value);
        }

        /// <summary>
        /// A rule already present keeps its first value.
        /// </summary>
        void AddToDictionary<T>(Dictionary<T, string> dictionary, T key, string value)
        {
            if (dictionary.ContainsKey(key))
                return; // Ignore duplicate rule

            dictionary.Add(key, value);
        }

        /// <summary>
        /// A null dictionary or key reports no match and sets the value to NOT_MATCHED_VALUE.
        /// </summary>
        bool TryGetKeyFromDictionary(Dictionary<string, string> dict, string key, out string value)
        {
            value = NOT_MATCHED_VALUE;

            if (dict == null)
                return false;

            if (key == null)
                return false;

            string result;

            if (dict.TryGetValue(key, out result))
            {
                value = result;
                return true;
            }

            return false;
        }

        string GetKeyFromCustomRegex(string path)
        {
            // Returns the value of the first pattern in enumeration order that matches the full
            // path.
            foreach (var item in mCustomRegexs)
                if (item.Key.IsMatch(path))
                    return item.Value;

            return NOT_MATCHED_VALUE;
        }

        IPathValueLineParser mLineParser;
        /// <summary>
        /// Uses the platform path comparer, so path, name and extension lookups ignore case only
        /// where the file system does.
        /// </summary>
        Dictionary<string, string> mCustomPaths =
            new Dictionary<string, string>(PathHelper.GetPathComparer());
        Dictionary<string, string> mCustomNames =
            new Dictionary<string, string>(PathHelper.GetPathComparer());
        Dictionary<string, string> mCustomExtensions =
            new Dictionary<string, string>(PathHelper.GetPathComparer());
        Dictionary<Regex, string> mCustomRegexs =
            new Dictionary<Regex, string>();
    }
}
