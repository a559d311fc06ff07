using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TtsPlug
{
    /// <summary>
    /// A release page links each integrated task as "task/&lt;number&gt;"; the numbers come in
    /// page order, each once.
    /// </summary>
    internal static class ReleaseInfoParser
    {
        internal static List<string> GetIntegratedTasksFromHtml(string html)
        {
            List<string> result = new List<string>();

            if (string.IsNullOrEmpty(html))
                return result;

            foreach (Match match in TASK_LINK_REGEX.Matches(html))
            {
                string taskNumber = match.Groups[1].Value;
                if (!result.Contains(taskNumber))
                    result.Add(taskNumber);
            }

            return result;
        }

        static readonly Regex TASK_LINK_REGEX = new Regex(
            "href=\"[^\"]*/task/([^\"/?#]+)\"", RegexOptions.IgnoreCase);
    }
}
