using System;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace TtsPlug
{
    /// <summary>
    /// Reads tasks and release pages. A task is read as JSON from "api/tasks/&lt;number&gt;";
    /// its page is "task/&lt;number&gt;" and a release's page "release/&lt;name&gt;".
    /// </summary>
    internal static class TtsRetriever
    {
        internal static string GetTaskPageUrl(string url, string taskNumber)
        {
            return string.Format("{0}/task/{1}", url.TrimEnd('/'), Uri.EscapeDataString(taskNumber));
        }

        /// <summary>
        /// A field the task doesn't have gives null.
        /// </summary>
        internal static async Task<string> GetIssueFieldValue(
            string taskNumber, string fieldName, Config config)
        {
            string json = await TtsRequest.SendAsync(HttpMethod.Get, config,
                "api/tasks/" + Uri.EscapeDataString(taskNumber), null);

            JToken value = JObject.Parse(json).GetValue(fieldName, StringComparison.OrdinalIgnoreCase);

            if (value == null || value.Type == JTokenType.Null)
                return null;

            return value.ToString();
        }

        internal static async Task<string> RetrieveIntegratedTasksOnReleasePage(
            string releaseName, Config config)
        {
            return await TtsRequest.SendAsync(HttpMethod.Get, config,
                "release/" + Uri.EscapeDataString(releaseName), null);
        }
    }
}
