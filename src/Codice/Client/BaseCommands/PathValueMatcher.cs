/*
 * Loads a text file of rule and value lines and then answers which value applies to a given path.
 * Each line goes through a pluggable line parser, either the colon form or the space form, which
 * splits it into a rule string and a typed value. PathValueMatcher sorts each rule by its shape
 * into one of four tables: extension, wildcard regex, full path or plain file name. Lookups try
 * the full path, then the file name, then the extension, then the regexes, and return the first
 * hit. LoadPatternsFile must run before matching is useful, and when a rule repeats, the first
 * value given for it is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Codice.LogWrapper;
using Codice.CM.Common.Matcher;
using Codice.Client.Common;

namespace Codice.Client.BaseCommands
{
    /// <summary>
    /// Holds one parsed line: the rule text that selects paths and the typed value assigned to
    /// them.
    /// </summary>
    public struct RuleValuePair<T>
    {
        public readonly string Rule;
        public readonly T Value;

        public RuleValuePair(string rule, T value)
        {
            Rule = rule;
            Value = value;
        }

        /// <summary>
        /// Returned through the out parameter whenever a line fails to parse.
        /// </summary>
        public static readonly RuleValuePair<T> Empty = new RuleValuePair<T>(
            string.Empty,
            default(T)
        );
    }

    public class PathValueColonLineParser<T> : IPathValueLineParser<T>
    {
        public PathValueColonLineParser(
            ITryParsePathValue<T> valueParser)
        {
            mValueParser = valueParser;
        }

        bool IPathValueLineParser<T>.TryParseLine(
            ReadOnlySpan<char> line,
            out RuleValuePair<T> result)
        {
            // Splitting at the last colon lets the rule itself contain colons, so "c:\src\a.txt:
            // 3" gives rule "c:\src\a.txt" and value text "3".
            int lastIndexOfColon = line.LastIndexOf(':');

            if (lastIndexOfColon < 0)
            {
                result = RuleValuePair<T>.Empty;
                return false;
            }

            T value;

            // The trimmed text after the colon must be accepted by the value parser, or the whole
            // line is rejected.
            if (mValueParser.TryParse(line.Slice(
                lastIndexOfColon + 1,
                line.Length - lastIndexOfColon - 1).Trim(),
                out value))
            {
                result = new RuleValuePair<T>(
                    line.Slice(0, lastIndexOfColon).Trim().ToString(), value);
                return true;
            }

            result = RuleValuePair<T>.Empty;
            return false;
        }

        ITryParsePathValue<T> mValueParser;
    }

    public class PathValueSpaceLineParser<T> : IPathValueLineParser<T>
    {
        public PathValueSpaceLineParser(
            ITryParsePathValue<T> valueParser)
        {
            mValueParser = valueParser;
        }

        bool IPathValueLineParser<T>.TryParseLine(
            ReadOnlySpan<char> line,
            out RuleValuePair<T> result)
        {
            // Trimming first keeps leading spaces from producing a split at index 0.
            line = line.Trim();
            // Splitting at the first space puts the value first and lets the rule contain spaces,
            // so "bin my file.txt" gives value text "bin" and rule "my file.txt".
            int firstIndexOfSpace = line.IndexOf(' ');

            if (firstIndexOfSpace < 0)
            {
                result = RuleValuePair<T>.Empty;
                return false;
            }

            T value;

            if (mValueParser.TryParse(
                line.Slice(0, firstIndexOfSpace).Trim(),
                out value))
            {
                result = new RuleValuePair<T>(
                    line.Slice(
                        firstIndexOfSpace + 1,
                        line.Length - firstIndexOfSpace - 1).Trim().ToString(), value);
                return true;
            }

            result = RuleValuePair<T>.Empty;
            return false;
        }

        ITryParsePathValue<T> mValueParser;
    }

    public class PathValueMatcher<T>
    {
        public static readonly string NOT_MATCHED_VALUE = string.Empty;

        public PathValueMatcher(IPathValueLineParser<T> lineParser)
        {
            mLineParser = lineParser;
        }

        public void LoadPatternsFile(string patternsFilePath)
        {
            // A missing file is not an error and leaves all tables empty.
            if (!File.Exists(patternsFilePath))
                return;

            StreamReader sr = new StreamReader(patternsFilePath);
            // If reading throws, the error is logged and loading stops, but lines parsed before
            // the failure stay loaded.
            try
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    ParseLine(line);
                }
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error reading filter file: {0}, {1}",
                    patternsFilePath,
                    ex.Message);
                mLog.DebugFormat("Error reading filter file: {0}", ex.StackTrace);
            }
            finally
            {
                sr.Close();
            }
        }

        /// <summary>
        /// Try to match a path with the custom list.
        /// Returns false if no match.
        /// </summary>
        public bool TryMatchValue(
            string fullPath,
            string fileName,
            string ext,
            out T value)
        {
            // The order sets precedence: an exact full-path rule beats a name rule, which beats an
            // extension rule, which beats any wildcard.
            if (TryGetKeyFromDictionary(
                mCustomPaths, fullPath, out value))
            {
                return true;
            }
            if (TryGetKeyFromDictionary(
                mCustomNames, fileName, out value))
            {
                return true;
            }
            if (TryGetKeyFromDictionary(
                mCustomExtensions, ext, out value))
            {
                return true;
            }
            // Wildcards are tested last, against the full path, and the first matching regex in
            // dictionary enumeration order supplies the value.
            return TryGetKeyFromCustomRegex(fullPath, out value);
        }

        /// <summary>
        /// Try to match an extension with the custom list.
        /// Returns false if no match.
        /// </summary>
        internal bool TryMatchValueForExtension(
            string ext,
            out T value)
        {
            // Consults only the extension table, skipping the path, name and wildcard rules.
            return TryGetKeyFromDictionary(
                mCustomExtensions, ext, out value);
        }

        void ParseLine(ReadOnlySpan<char> line)
        {
            // Trimming the start lets indented comment lines and whitespace-only lines be skipped.
            ReadOnlySpan<char> lineToParse = line.TrimStart();

            if (lineToParse.IsEmpty)
                return;

            if (lineToParse[0] == '#')
                return;

            RuleValuePair<T> ruleValuePair;
            if (!mLineParser.TryParseLine(lineToParse, out ruleValuePair))
            {
                mLog.WarnFormat(
                    "PathValueMatcher: Error parsing line: {0}", line.ToString());
                return;
            }
            if (IsExtensionRule(ruleValuePair.Rule))
            {
                AddToDictionary(
                    mCustomExtensions, ruleValuePair.Rule, ruleValuePair.Value);
                return;
            }
            if (IsRegExpRule(ruleValuePair.Rule))
            {
                AddRegExpRule(
                    ruleValuePair.Rule, ruleValuePair.Value);
                return;
            }
            if (IsPathRule(ruleValuePair.Rule))
            {
                AddPathRule(
                    ruleValuePair.Rule, ruleValuePair.Value);
                return;
            }
            AddToDictionary(
                mCustomNames, ruleValuePair.Rule, ruleValuePair.Value);
        }

        bool IsPathRule(string rule)
        {
            // A rule containing a forward slash or backslash is treated as a full path.
            return rule.IndexOfAny(
                PATH_SEPARATORS) == -1 ? false : true;
        }

        bool IsRegExpRule(string rule)
        {
            // A rule containing '?' or '*' is compiled as a wildcard pattern.
            return rule.IndexOfAny(
                PATH_WILDCARDS) == -1 ? false : true;
        }

        bool IsExtensionRule(string rule)
        {
            // Only a leading dot marks an extension rule, which is stored with its dot.
            return rule[0] != '.' ? false : true;
        }

        void AddRegExpRule(string rule, T value)
        {
            // The wildcard rule is turned into a regex, and case is ignored only when PathHelper
            // reports a case-insensitive file system.
            string regExpPattern =
                PatternGenerator.GetPatternFromWildCardPath(rule);

            Regex regExpRule = null;
            if (PathHelper.IsCaseInsensitiveFs())
            {
                regExpRule =
                    new Regex(regExpPattern, RegexOptions.IgnoreCase);
            }
            else
            {
                regExpRule = new Regex(regExpPattern);
            }
            AddToDictionary(mCustomRegexs, regExpRule, value);
        }

        void AddPathRule(string rule, T value)
        {
            AddToDictionary(mCustomPaths, rule, value);
        }

        /// <summary>
        /// An existing key is left untouched, so the first value for a rule wins. Regex keys
        /// compare by reference, so each wildcard line adds its own entry.
        /// </summary>
        void AddToDictionary<K>(
            Dictionary<K, T> dictionary, K key, T value)
        {
            if (dictionary.ContainsKey(key))
                return;

            dictionary.Add(key, value);
        }

        bool TryGetKeyFromDictionary(
            Dictionary<string, T> dict, string key, out T value)
        {
            // A null or empty key never matches, so for example a file with no extension skips the
            // extension table.
            if (string.IsNullOrEmpty(key))
            {
                value = default(T);
                return false;
            }
            return dict.TryGetValue(key, out value);
        }

        bool TryGetKeyFromCustomRegex(string path, out T value)
        {
            foreach (KeyValuePair<Regex, T> entry
                in mCustomRegexs)
            {
                if (entry.Key.IsMatch(path))
                {
                    value = entry.Value;
                    return true;
                }
            }

            value = default(T);
            return false;
        }

        /// <summary>
        /// The three string tables look up keys with the comparer from PathHelper.GetPathComparer.
        /// </summary>
        readonly Dictionary<string, T> mCustomPaths =
            new Dictionary<string, T>(PathHelper.GetPathComparer());
        readonly Dictionary<string, T> mCustomNames =
            new Dictionary<string, T>(PathHelper.GetPathComparer());
        readonly Dictionary<string, T> mCustomExtensions =
            new Dictionary<string, T>(PathHelper.GetPathComparer());

        /// <summary>
        /// Keyed by compiled regex; these entries are scanned in turn rather than looked up.
        /// </summary>
        readonly Dictionary<Regex, T> mCustomRegexs =
            new Dictionary<Regex, T>();

        /// <summary>
        /// Characters that make a rule a wildcard pattern.
        /// </summary>
        readonly static char[] PATH_WILDCARDS = new char[] { '?', '*' };
        /// <summary>
        /// Characters that make a rule a full-path rule, covering both separator styles.
        /// </summary>
        readonly static char[] PATH_SEPARATORS = new char[] { '/', '\\' };

        /// <summary>
        /// Shared by all instances, under the "filters" logger name.
        /// </summary>
        readonly static ILog mLog = LogManager.GetLogger("filters");
        IPathValueLineParser<T> mLineParser;
    }
}
