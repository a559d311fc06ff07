using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace TtsPlug
{
    /// <summary>
    /// Changes the status of a task, and names the project a release goes to.
    /// </summary>
    internal static class TtsUpdater
    {
        internal static async Task UpdateTaskStatus(string taskNumber, string newStatus, Config config)
        {
            await TtsRequest.SendAsync(HttpMethod.Post, config,
                string.Format("api/tasks/{0}/status", Uri.EscapeDataString(taskNumber)),
                new FormUrlEncodedContent(new Dictionary<string, string> { { "status", newStatus } }));
        }

        /// <summary>
        /// The project key is the project's name in the task tracking system; an empty key
        /// can't name one.
        /// </summary>
        internal static string GetTtsProject(string projectKey)
        {
            if (string.IsNullOrWhiteSpace(projectKey))
                throw new Exception("A release needs the project it belongs to.");

            return projectKey.Trim();
        }
    }
}
