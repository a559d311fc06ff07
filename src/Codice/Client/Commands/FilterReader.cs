/*
 * Reads a filter rule file and feeds its rules to a Filter. ReadPatternLines returns the trimmed
 * lines that are not empty and don't start with '#'. LoadMatchPatterns normalizes each of those
 * lines before calling AddRule. A missing file yields no rules.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Codice.CM.Common.Matcher;

namespace Codice.Client.Commands
{
    public static class FilterReader
    {
        public static void LoadMatchPatterns(Filter filter, string file)
        {
            if (!System.IO.File.Exists(file))
                return;

            List<string> patternLines = ReadPatternLines(file);

            foreach (string entry in patternLines)
                filter.AddRule(NormalizeRulePath(entry));
        }

        public static List<string> ReadPatternLines(string file)
        {
            List<string> result = new List<string>();

            if (!System.IO.File.Exists(file))
                return result;

            // Any read error returns the lines collected so far instead of throwing, so a partly
            // read file gives a partial rule list.
            try
            {
                using (StreamReader sr = new StreamReader(file))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        line = line.Trim();
                        if (line == string.Empty)
                            continue;

                        if (line[0] == '#')
                            continue;

                        result.Add(line);
                    }

                    return result;
                }
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Strips a leading '!', then the old workspace variable prefix, turns backslashes into
        /// slashes and puts the '!' back. For example, "!bin\obj" becomes "!bin/obj".
        /// </summary>
        static string NormalizeRulePath(string entry)
        {
            string result = entry;

            if (IsAnExceptionRule(result))
                result = result.Substring(1);

            if (result.StartsWith(StoredRulesFormat.OLD_CURRENT_WORKSPACE_VARIABLE))
                result = result.Substring(StoredRulesFormat.OLD_CURRENT_WORKSPACE_VARIABLE.Length);

            result = result.Replace("\\", "/");

            if (!IsAnExceptionRule(entry))
                return result;

            return "!" + result;
        }

        /// <summary>
        /// Needs a non-empty entry; lines from ReadPatternLines are never empty.
        /// </summary>
        static bool IsAnExceptionRule(string entry)
        {
            return entry[0] == '!';
        }
    }
}
