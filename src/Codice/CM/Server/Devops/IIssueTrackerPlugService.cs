/*
 * Declares the issue tracker calls that are made against a named plug. It covers a connection
 * check, which is the only synchronous member, and an issue URL lookup. It also covers reading and
 * writing one field of an issue by project key and task number, creating a release over a list of
 * task numbers, and listing the tasks of a release.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// The issue tracker plug operations, with the plug name as an extra first argument.
    /// </summary>
    public interface IIssueTrackerPlugService
    {
        bool IsIssueTrackerConnected(string issueTrackerName);

        Task<string> GetIssueUrl(string issueTrackerName, string projectKey, string taskNumber);

        Task<string> GetIssueFieldValue(
            string issueTrackerName, string projectKey, string taskNumber, string fieldName);

        Task SetIssueFieldValue(
            string issueTrackerName, string projectKey, string taskNumber, string fieldName,
            string newValue);

        Task CreateRelease(
            string issueTrackerName, string projectKey, string releaseName, string releaseComment,
            List<string> taskNumbers);

        Task<List<string>> GetReleaseTasks(
            string issueTrackerName, string projectKey, string releaseName);
    }
}
