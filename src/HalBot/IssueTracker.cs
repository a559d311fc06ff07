/*
 * Thin static wrappers that forward issue field reads and writes and release task lookups straight
 * to the issue tracker plug service, returning its results unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Codice.CM.Server.Devops;

namespace HalBot
{
    internal static class IssueTracker
    {
        internal static async Task SetIssueField(
            IIssueTrackerPlugService issueTrackerPlugService,
            string issueTrackerName,
            string projectKey,
            string taskNumber,
            string fieldName,
            string fieldValue)
        {
            await issueTrackerPlugService.SetIssueFieldValue(issueTrackerName, projectKey, taskNumber, fieldName, fieldValue);
        }

        internal static async Task<string> GetIssueField(
            IIssueTrackerPlugService issueTrackerPlugService,
            string issueTrackerName,
            string projectKey,
            string taskNumber,
            string fieldName)
        {
            return await issueTrackerPlugService.GetIssueFieldValue(issueTrackerName, projectKey, taskNumber, fieldName);
        }

        /// <summary>
        /// Callers pass the release name before the project key, but the plug call receives the
        /// project key first, then the release name.
        /// </summary>
        internal static async Task<List<string>> GetReleaseTasks(
            IIssueTrackerPlugService issueTracker,
            string issueTrackerName,
            string releaseName,
            string projectKey)
        {
            List<string> tasks = await issueTracker.GetReleaseTasks(
                issueTrackerName, projectKey, releaseName);

            return tasks;
        }
    }
}
