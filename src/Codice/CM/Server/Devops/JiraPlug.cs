/*
 * Maps issue tracker requests onto JiraRestClient calls, passing the stored URL, access token and
 * HttpClient with each request. Build parses the configuration text into URL, user and password
 * and hands them to the private constructor, which keeps the URL and derives the token. Each
 * interface method takes a throttle slot with WaitAsync under its own operation name and gives it
 * back in a finally block. The slot is therefore returned whether the client call returns or
 * throws. The throttle and HttpClient come from the caller and may be shared beyond this instance.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

using JiraPlug;
using JiraPlug.Api.Serialization;

namespace Codice.CM.Server.Devops
{
    /// <summary>
    /// Issue tracker plug over the Jira REST client. Every operation runs inside the shared
    /// throttle.
    /// </summary>
    class JiraPlug : IIssueTrackerPlug
    {
        internal static JiraPlug Build(
            string configuration,
            DevOpsThrottle plugOperationsDevOpsThrottle,
            HttpClient httpClient)
        {
            // Parsing runs before construction, so if ParseConfig.Parse throws, no plug is created
            // and the throttle is never touched.
            Config config = ParseConfig.Parse(configuration);
            return new JiraPlug(
                config.Url, config.User, config.Password,
                plugOperationsDevOpsThrottle, httpClient);
        }

        async Task<string> IIssueTrackerPlug.GetIssueUrl(string projectKey, string taskNumber)
        {
            // WaitAsync is awaited before the try, so Release in finally only runs once a slot has
            // actually been taken.
            await mPlugOperationsDevOpsThrottle.WaitAsync("GetIssueUrl");

            try
            {
                // The URL is built locally, but the call still takes a throttle slot.
                return JiraRestClient.GetIssuePageUrl(mUrl, projectKey, taskNumber);
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }

        async Task<string> IIssueTrackerPlug.GetIssueFieldValue(string projectKey, string taskNumber, string fieldName)
        {
            await mPlugOperationsDevOpsThrottle.WaitAsync("GetIssueFieldValue");

            try
            {
                // The await sits inside the try, so the slot stays held for the whole HTTP round
                // trip, not just until the request is started.
                string fieldValue = await JiraRestClient.GetIssueStringFieldAsync(
                    mUrl, mAccessToken, projectKey, taskNumber, fieldName, mHttpClient);

                return fieldValue;
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }

        async Task IIssueTrackerPlug.SetIssueFieldValue(
            string projectKey, string taskNumber, string fieldName, string newValue)
        {
            await mPlugOperationsDevOpsThrottle.WaitAsync("SetIssueFieldValue");

            try
            {
                // The comparison ignores case, so "Status", "STATUS" and "status" all skip the
                // field update.
                if (string.Compare(fieldName, "status", true) != 0)
                {
                    // Any field other than status is first wrapped in an update object and then
                    // sent with TryUpdateFieldAsync.
                    JiraIssueFieldUpdate fieldUpdate = JiraRestClient.BuildFieldUpdate(fieldName, newValue);

                    await JiraRestClient.TryUpdateFieldAsync(
                        mUrl, mAccessToken, projectKey, taskNumber, fieldUpdate, mHttpClient);
                }
                else
                {
                    // A status change is not written as a plain field; newValue is passed to
                    // PerformStatusTransitionAsync instead.
                    await JiraRestClient.PerformStatusTransitionAsync(
                        mUrl, mAccessToken, projectKey, taskNumber, newValue, mHttpClient);
                }
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }

        async Task IIssueTrackerPlug.CreateRelease(
            string projectKey,
            string releaseName,
            string releaseComment,
            List<string> taskNumbers)
        {
            await mPlugOperationsDevOpsThrottle.WaitAsync("CreateRelease");

            try
            {
                // The release name, comment and all task numbers go to the client in a single
                // call, under one throttle slot.
                await JiraRestClient.CreateVersionAsync(
                    mUrl, mAccessToken, projectKey, releaseName, releaseComment, taskNumbers, mHttpClient);
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }

        async Task<List<string>> IIssueTrackerPlug.GetReleaseTasks(
            string projectKey,
            string releaseName)
        {
            await mPlugOperationsDevOpsThrottle.WaitAsync("GetReleaseTasks");

            try
            {
                // The list from the client is returned as is, with no filtering or sorting here.
                List<string> taskNumbers = await JiraRestClient.GetReleaseTasksAsync(
                    mUrl, mAccessToken, projectKey, releaseName, mHttpClient);

                return taskNumbers;
            }
            finally
            {
                mPlugOperationsDevOpsThrottle.Release();
            }
        }

        //Implementation
        private JiraPlug(
            string url, string user, string pwd,
            DevOpsThrottle plugOperationsDevOpsThrottle,
            HttpClient httpClient)
        {
            mUrl = url;
            // The access token is built once from the credentials. Changed credentials need a new
            // instance through Build.
            mAccessToken = JiraRestClient.BuildAccessToken(user, pwd);
            mPlugOperationsDevOpsThrottle = plugOperationsDevOpsThrottle;
            mHttpClient = httpClient;
        }

        private readonly string mUrl;
        private readonly string mAccessToken;
        /// <summary>
        /// This throttle is received from the caller, so its limits may be shared with other users
        /// of the same instance.
        /// </summary>
        private readonly DevOpsThrottle mPlugOperationsDevOpsThrottle;
        private readonly HttpClient mHttpClient;
    }
}
