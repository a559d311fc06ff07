/*
 * Static helpers for issue tracker extensions. The branch helpers take the last segment of a
 * branch name, check a prefix while ignoring case, and then match a regular expression to pull out
 * a task id. Other helpers HTML-encode and URL-escape text for log output, join task ids with
 * commas, and check a server reply that begins with a version marker. Both branch parsers go
 * through ParseFromFullBranchName, which returns an empty string on any miss, and the numeric
 * variant turns that empty string into -1.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;

using Codice.Utils;

namespace Codice.Client.Common
{
    public class ExtensionServices
    {
        const string TASK_SEPARATOR = ",";
        const string PLASTIC_VERSION_STRING = "Unity VCS version:";

        /// <summary>
        /// Returns -1 when the id is empty, has non-digits or is too large for an int; for
        /// "/main/task42" with prefix "task" the id "42" gives 42.
        /// </summary>
        public static int GetTaskNumberFromFullBranchName(string fullBranchName, string branchPrefix)
        {
            if (!int.TryParse(
                    GetTaskIdFromFullBranchName(fullBranchName, branchPrefix),
                    out int result))
                return -1;

            return result;
        }

        public static string GetTaskIdFromFullBranchName(string fullBranchName, string branchPrefix)
        {
            return ParseFromFullBranchName(
                fullBranchName, branchPrefix, $"{branchPrefix}(?<TaskId>\\d+)");
        }

        /// <summary>
        /// Allows an optional alphanumeric project part ending in a dash before the digits: with
        /// prefix "task", branch "taskPRJ-42" yields "PRJ-42", while "task42" yields "42".
        /// </summary>
        public static string GetProjectIdAndTaskIdFromFullBranchName(
            string fullBranchName, string branchPrefix)
        {
            return ParseFromFullBranchName(fullBranchName, branchPrefix,
                $"{branchPrefix}(?<TaskId>([A-Za-z0-9]+-)?\\d+)");
        }

        /// <summary>
        /// The prefix test runs before the regex, so a branch that only equals the prefix, or
        /// starts with something else, gives an empty string without matching; the result is the
        /// TaskId group of the first match.
        /// </summary>
        private static string ParseFromFullBranchName(
            string fullBranchName, string branchPrefix, string pattern)
        {
            string branchName = GetBranchName.FromFullBranchName(fullBranchName);

            if (HasIncorrectPrefix(branchName, branchPrefix))
                return string.Empty;

            Match taskMatch = Regex.Match(branchName, pattern);

            if (!taskMatch.Success)
                return string.Empty;

            return taskMatch.Groups["TaskId"].Value;
        }

        public static string DecodeHTMLSpecialChars(string text)
        {
            // The decoded text goes into a StringWriter that is closed in finally, even if
            // decoding throws.
            StringWriter output = new StringWriter();
            try
            {
                HttpUtility.HtmlDecode(text, output);
                return output.ToString();
            }
            finally
            {
                output.Close();
            }
        }

        public static string EncodeURL(string URL)
        {
            return URLUtils.Get().EscapeUrl(URL);
        }

        public static string EncodeHTMLSpecialChars(string text)
        {
            StringWriter output = new StringWriter();
            try
            {
                HttpUtility.HtmlEncode(text, output);
                return output.ToString();
            }
            finally
            {
                output.Close();
            }
        }

        public static string ConcatTaskIds(List<string> ids)
        {
            return string.Join(TASK_SEPARATOR, ids.ToArray());
        }

        /// <summary>
        /// Puts a comma between items but not after the last: [1, 2, 3] gives "1,2,3" and an empty
        /// list gives an empty string.
        /// </summary>
        public static string ConcatTaskIds(List<int> ids)
        {
            StringBuilder result = new StringBuilder();

            for (int i = 0; i < ids.Count; i++)
            {
                result.Append(ids[i]);

                if (i < ids.Count - 1)
                    result.Append(TASK_SEPARATOR);
            }

            return result.ToString();
        }

        /// <summary>
        /// Returns false when the reply is null or lacks the version marker; otherwise the first
        /// line after the marker must equal requiredVersion, and a second line starting with
        /// "Unexisting user: " is thrown as the exception message.
        /// </summary>
        public static bool IsValidReturnString(string returnString, string requiredVersion)
        {
            string response = GetConfigServerVersion(returnString);

            if (string.IsNullOrEmpty(response))
                return false;

            string[] tokens = response.Split('\n');

            // throw exception if the server didn't return the correct version
            if (tokens[0] != requiredVersion)
            {
                throw new System.Exception(string.Format(
                "Unexpected version: {0} (expected {1})", tokens[0], requiredVersion));
            }

            if (tokens.Length > 1)
            {
                if (tokens[1].StartsWith("Unexisting user: "))
                    throw new System.Exception(tokens[1]);
            }

            return true;
        }

        /// <summary>
        /// Drops as many leading characters as the marker has and then trims, which removes the
        /// space after the marker and any trailing newlines.
        /// </summary>
        static string GetConfigServerVersion(string response)
        {
            if (response == null)
                return null;

            if (response.IndexOf(PLASTIC_VERSION_STRING) == -1)
                return null;

            return response.Substring(
                        PLASTIC_VERSION_STRING.Length).Trim();
        }

        /// <summary>
        /// A branch name no longer than the prefix counts as incorrect, so "task" alone with prefix
        /// "task" yields no id; the start comparison ignores case.
        /// </summary>
        static bool HasIncorrectPrefix(string branchName, string branchPrefix)
        {
            return branchName.Length <= branchPrefix.Length
                || !branchName.ToLower().StartsWith(branchPrefix.ToLower());
        }
    }
}
