/*
 * Declares async access to an issue tracker keyed by project key: issue URLs, reading and writing
 * one named field of a task, and creating or listing releases by name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Codice.CM.Server.Devops
{
    public interface IIssueTrackerPlug
    {
        // Tasks
        Task<string> GetIssueUrl(
            string projectKey,
            string taskNumber);

        Task<string> GetIssueFieldValue(
            string projectKey,
            string taskNumber,
            string fieldName);

        /// <summary>
        /// The field value is a plain string here, just as GetIssueFieldValue returns it.
        /// </summary>
        Task SetIssueFieldValue(
            string projectKey,
            string taskNumber,
            string fieldName,
            string newValue);

        // Releases
        Task CreateRelease(
            string projectKey,
            string releaseName,
            string releaseComment,
            List<string> taskNumbers);

        /// <summary>
        /// Returns the task numbers of a release as strings, the same form CreateRelease takes in
        /// its taskNumbers list.
        /// </summary>
        Task<List<string>> GetReleaseTasks(
            string projectKey,
            string releaseName);
    }
}
