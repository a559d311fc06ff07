/*
 * Groups static helpers for issue tracker extensions: extracting task ids from branch names, HTML
 * encoding and decoding through HttpUtility, URL escaping, joining task ids with commas, and
 * checking a server's version reply. Branch parsing reduces the full branch name to its short name
 * through GetBranchName. It then checks the prefix case-insensitively and applies a regex that
 * captures the TaskId group.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Codice.Utils;
using System;
using System.IO;
using System.Text;
using System.Web;
using HttpUtility = System.Web.HttpUtility;

namespace Codice.Client.Common {
    public class ExtensionServices {
        /// <summary>
        /// Returns -1 whenever the id is empty, not a number, or too large for an int. With prefix
        /// "task", a branch named task123 gives 123, while taskabc gives -1.
        /// </summary>
        public static int GetTaskNumberFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            string taskId = GetTaskIdFromFullBranchName(
                fullBranchName, branchPrefix);

            int parsedTaskId;
            if (!int.TryParse(taskId, out parsedTaskId))
                return -1;

            return parsedTaskId;
        }

        public static string GetTaskIdFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            return ParseFromFullBranchName(
                fullBranchName, branchPrefix,
                string.Format("{0}(?<TaskId>\\d+)", branchPrefix));
        }

        /// <summary>
        /// The optional group also accepts an alphanumeric project key and a dash before the
        /// digits, so with prefix "task" a branch named taskPRJ-42 gives PRJ-42.
        /// </summary>
        public static string GetProjectIdAndTaskIdFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            return ParseFromFullBranchName(
                fullBranchName, branchPrefix,
                string.Format("{0}(?<TaskId>([A-Za-z0-9]+-)?\\d+)", branchPrefix));
        }

        public static string DecodeHTMLSpecialChars(string text)
        {
            StringWriter writer = new StringWriter();

            try
            {
                HttpUtility.HtmlDecode(text, writer);

                return writer.ToString();
            }
            finally
            {
                writer.Close();
            }
        }

        public static string EncodeURL(string URL)
        {
            return URLUtils.Get().EscapeUrl(URL);
        }

        public static string EncodeHTMLSpecialChars(string text)
        {
            StringWriter writer = new StringWriter();

            try
            {
                HttpUtility.HtmlEncode(text, writer);

                return writer.ToString();
            }
            finally
            {
                writer.Close();
            }
        }

        /// <summary>
        /// An empty list gives an empty string.
        /// </summary>
        public static string ConcatTaskIds(List<string> ids)
        {
            return string.Join(TASK_SEPARATOR, ids.ToArray());
        }

        /// <summary>
        /// Ids 3, 5 and 8 give "3,5,8", because the separator is skipped after the last item.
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
        /// Returns false when the reply lacks the version marker. It throws when the first line
        /// after the marker differs from requiredVersion, or when a second line reports an
        /// unexisting user. For example, "Unity VCS version: 1.0\nUnexisting user: x" with
        /// requiredVersion "1.0" throws with the second line as the message.
        /// </summary>
        public static bool IsValidReturnString(string returnString, string requiredVersion)
        {
            string response = GetConfigServerVersion(returnString);

            if (string.IsNullOrEmpty(response))
                return false;

            string[] responses = response.Split('\n');

            if (responses[0] != requiredVersion)
                throw new Exception(
                    string.Format("Unexpected version: {0} (expected {1})",
                        responses[0], requiredVersion));

            if (responses.Length > 1)
            {
                if (responses[1].StartsWith("Unexisting user: "))
                    throw new Exception(responses[1]);
            }

            return true;
        }

        static string GetConfigServerVersion(string response)
        {
            if (response == null)
                return null;

            // The marker may appear anywhere, but the substring always skips the marker's length
            // from the start of the reply, so replies are read as beginning with the marker. Trim
            // then removes the surrounding whitespace, including a trailing newline.
            if (response.IndexOf(PLASTIC_VERSION_STRING) == -1)
                return null;

            string serverUnityPlasticVersion =
                response.Substring(
                    PLASTIC_VERSION_STRING.Length).Trim();

            return serverUnityPlasticVersion;
        }

        static string ParseFromFullBranchName(
            string fullBranchName,
            string branchPrefix,
            string pattern)
        {
            string branchName = GetBranchName.FromFullBranchName(fullBranchName);

            if (HasIncorrectPrefix(branchName, branchPrefix))
                return string.Empty;

            Match match = Regex.Match(branchName, pattern);

            if (!match.Success)
                return string.Empty;

            return match.Groups["TaskId"].Value;
        }

        /// <summary>
        /// The branch name must be strictly longer than the prefix, so a name equal to the prefix
        /// is rejected before the regex runs.
        /// </summary>
        static bool HasIncorrectPrefix(string branchName, string branchPrefix)
        {
            return branchName.Length <= branchPrefix.Length
                || !branchName.ToLower().StartsWith(branchPrefix.ToLower());
        }

        const string TASK_SEPARATOR = ",";
        const string PLASTIC_VERSION_STRING = "Unity VCS version:";
    }
}
