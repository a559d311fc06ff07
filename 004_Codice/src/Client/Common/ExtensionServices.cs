/*
 * Pulls task ids out of branch names, converts text to and from HTML entities, escapes URLs, joins
 * task ids with commas and checks the version reply of an issue-tracker server. Branch parsing
 * always runs the same way: the public getters build a regex from the prefix and pass it to
 * ParseFromFullBranchName. That method keeps only the last path segment through GetBranchName,
 * rejects it with HasIncorrectPrefix, then returns the named group TaskId. IsValidReturnString
 * relies on GetConfigServerVersion to take the marker text off the reply before it compares
 * versions.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Net.Http;

using Codice.Utils;


namespace Codice.Client.Common
{
    public static class GetBranchName
    {
        /// <summary>
        /// Returns what follows the last '/', or the whole string when there is none; "/main/scm12"
        /// gives "scm12", and a trailing slash gives an empty string.
        /// </summary>
        public static string FromFullBranchName(string fullBranchName)
        {
            int separatorIndex = fullBranchName.LastIndexOf("/");
            if (separatorIndex < 0)
                return fullBranchName;

            return fullBranchName.Substring(separatorIndex+1);
        }
    }

    public class ExtensionServices
    {
        /// <summary>
        /// Yields -1 whenever the id text is empty or does not fit in an int; "/main/scm" with
        /// prefix "scm" fails the prefix length check, gets "", and so returns -1.
        /// </summary>
        public static int GetTaskNumberFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            int taskNumber;
            if (!int.TryParse(GetTaskIdFromFullBranchName(fullBranchName, branchPrefix), out taskNumber))
                return -1;

            return taskNumber;
        }

        /// <summary>
        /// With prefix "scm", the segment "scm123" matches "scm(?&lt;TaskId&gt;\d+)" and gives
        /// "123"; a segment that is rejected or does not match gives an empty string.
        /// </summary>
        public static string GetTaskIdFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            return ParseFromFullBranchName(fullBranchName, branchPrefix,
                string.Format(@"{0}(?<TaskId>\d+)", branchPrefix));
        }

        /// <summary>
        /// Allows an optional alphanumeric key and hyphen before the digits, so with prefix "scm"
        /// the segment "scmPRJ-45" gives "PRJ-45" and "scm45" gives "45".
        /// </summary>
        public static string GetProjectIdAndTaskIdFromFullBranchName(
            string fullBranchName,
            string branchPrefix)
        {
            return ParseFromFullBranchName(fullBranchName, branchPrefix,
                string.Format(@"{0}(?<TaskId>([A-Za-z0-9]+-)?\d+)", branchPrefix));
        }

        public static string DecodeHTMLSpecialChars(string text)
        {
            // The result is collected in a writer that the finally block closes even when decoding
            // throws.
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

        public static string ConcatTaskIds(List<string> ids)
        {
            return String.Join(TASK_SEPARATOR, ids.ToArray());
        }

        /// <summary>
        /// Puts the separator only between items, so [1, 2, 3] gives "1,2,3" and an empty list
        /// gives an empty string.
        /// </summary>
        public static string ConcatTaskIds(List<int> ids)
        {
            StringBuilder descBuilder = new StringBuilder();

            for (int i = 0; i < ids.Count; i++)
            {
                descBuilder.Append(ids[i]);

                if (i < ids.Count - 1)
                {
                    descBuilder.Append(TASK_SEPARATOR);
                }
            }

            return descBuilder.ToString();
        }

        /// <summary>
        /// Returns false when the marker is missing or nothing follows it. Throws when the first
        /// line differs from requiredVersion or when the second line reports an unexisting user.
        /// Returns true otherwise.
        /// </summary>
        public static bool IsValidReturnString(string returnString, string requiredVersion)
        {
            string currentVersion = GetConfigServerVersion(returnString);

            if (string.IsNullOrEmpty(currentVersion))
                return false;

            // A reply of "Unity VCS version: 2.0\nUnexisting user: x" reaches this line as
            // "2.0\nUnexisting user: x" and splits into the lines "2.0" and "Unexisting user: x".
            string[] message = currentVersion.Split('\n');

            if (message[0] != requiredVersion)
                throw new Exception(String.Format("Unexpected version: {0} (expected {1})", message[0], requiredVersion));

            if (message.Length > 1 && message[1].StartsWith("Unexisting user: "))
                throw new Exception(message[1]);

            return true;
        }

        /// <summary>
        /// Returns null for a null reply or one without the marker. Otherwise it drops as many
        /// leading characters as the marker is long and trims the rest.
        /// </summary>
        static string GetConfigServerVersion(string response)
        {
            if (response == null)
                return null;

            if (response.IndexOf(PLASTIC_VERSION_STRING) == -1)
                return null;

            return response.Substring(PLASTIC_VERSION_STRING.Length).Trim();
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
        /// The comparison ignores case. A segment no longer than the prefix also counts as wrong,
        /// so a bare "scm" with no id is turned away here.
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
