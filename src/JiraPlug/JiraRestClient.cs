/*
 * Wraps the Jira REST v2 calls the plug needs as static methods that take the base URL, a Basic
 * token from BuildAccessToken and the caller's HttpClient. Every call goes through SendAsync,
 * which appends "/rest/api/2/" and the endpoint to the base URL and throws on any error status.
 * Issue-level methods build the issue key with GetIssueKey. A status change reads the issue's
 * available transitions and then posts the chosen one. Creating a version is followed by a
 * fixVersions update of each task through TryUpdateFieldAsync, which logs and swallows failures so
 * that one bad task does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Codice.LogWrapper;
using JiraPlug.Api;
using JiraPlug.Api.Serialization;

namespace JiraPlug
{
    /// <summary>
    /// Calls of the Jira REST API (v2) the plug makes. Issues are addressed as
    /// "PROJECTKEY-NUMBER"; requests carry Basic authentication.
    /// </summary>
    internal static class JiraRestClient
    {
        internal static string BuildAccessToken(string user, string password)
        {
            // Produces base64 of "user:password", which SendAsync places after "Basic".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        internal static string GetIssuePageUrl(
            string url, string projectKey, string taskNumber)
        {
            return string.Format("{0}/browse/{1}",
                url.TrimEnd('/'), GetIssueKey(projectKey, taskNumber));
        }

        /// <summary>
        /// Gives the field as text: a plain value as it is, an object by its name, value or
        /// display name. A field the issue doesn't have gives null.
        /// </summary>
        internal static async Task<string> GetIssueStringFieldAsync(
            string url, string accessToken,
            string projectKey, string taskNumber, string fieldName,
            HttpClient httpClient)
        {
            string issueKey = GetIssueKey(projectKey, taskNumber);

            // The fields query limits the reply to the one requested field.
            string response = await SendAsync(
                HttpMethod.Get, url,
                string.Format("issue/{0}?fields={1}",
                    Uri.EscapeDataString(issueKey), Uri.EscapeDataString(fieldName)),
                accessToken, null, httpClient);

            JObject issue = JObject.Parse(response);
            // The ?. operator turns a reply without "fields" into null, which GetTokenText returns
            // as null.
            JToken field = issue["fields"]?[fieldName];

            return GetTokenText(field);
        }

        internal static JiraIssueFieldUpdate BuildFieldUpdate(string fieldName, string newValue)
        {
            return JiraIssueFieldUpdate.Create(fieldName, newValue);
        }

        /// <summary>
        /// A refused update is logged and reported as false.
        /// </summary>
        internal static async Task<bool> TryUpdateFieldAsync(
            string url, string accessToken,
            string projectKey, string taskNumber,
            JiraIssueFieldUpdate fieldUpdate,
            HttpClient httpClient)
        {
            string issueKey = GetIssueKey(projectKey, taskNumber);

            try
            {
                // The reply body is discarded: success only means SendAsync did not throw.
                await SendAsync(
                    HttpMethod.Put, url,
                    string.Format("issue/{0}", Uri.EscapeDataString(issueKey)),
                    accessToken, JsonConvert.SerializeObject(fieldUpdate), httpClient);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including network errors, not just a refused update, ends up here
                // as false.
                mLog.WarnFormat("The issue {0} could not be updated: {1}", issueKey, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The value is "Status" or "Status :: Resolution". The transition taken is the one whose
        /// target status (or own name) matches; with none, the issue is left as it is.
        /// </summary>
        internal static async Task PerformStatusTransitionAsync(
            string url, string accessToken,
            string projectKey, string taskNumber, string newValue,
            HttpClient httpClient)
        {
            if (string.IsNullOrEmpty(newValue))
                return;

            string issueKey = GetIssueKey(projectKey, taskNumber);
            JiraStatusValue statusValue = JiraStatusValue.Parse(newValue);

            string endpoint = string.Format(
                "issue/{0}/transitions", Uri.EscapeDataString(issueKey));

            // The GET that lists the transitions and the POST that performs one use the same
            // endpoint.
            string response = await SendAsync(
                HttpMethod.Get, url, endpoint, accessToken, null, httpClient);

            JiraTransitionsResult transitions =
                JsonConvert.DeserializeObject<JiraTransitionsResult>(response);

            JiraTransition transition = FindTransition(transitions, statusValue.Status);

            if (transition == null)
            {
                mLog.DebugFormat(
                    "No transition of the issue {0} leads to '{1}'", issueKey, statusValue.Status);
                return;
            }

            JiraTransitionAction action = new JiraTransitionAction();
            // A new transition object holding only the id is sent, rather than the one read from
            // Jira.
            action.Transition = new JiraTransition { Id = transition.Id };

            // Fields is only set when the value names a resolution, for example "Done :: Fixed".
            if (statusValue.Resolution != null)
            {
                action.Fields = new JiraTransitionFields
                {
                    Resolution = new JiraTransitionFields.JiraResolution
                    {
                        Name = statusValue.Resolution
                    }
                };
            }

            await SendAsync(
                HttpMethod.Post, url, endpoint, accessToken,
                JsonConvert.SerializeObject(action), httpClient);
        }

        /// <summary>
        /// Creates the version in the project and sets it as the fix version of each task.
        /// </summary>
        internal static async Task CreateVersionAsync(
            string url, string accessToken,
            string projectKey, string releaseName, string releaseComment,
            List<string> taskNumbers,
            HttpClient httpClient)
        {
            JiraVersion version = new JiraVersion();
            version.Name = releaseName;
            version.Description = releaseComment;
            version.ProjectKey = projectKey;
            // The release date is the current UTC day in "yyyy-MM-dd" form.
            version.ReleaseDate = DateTime.UtcNow.ToString("yyyy-MM-dd");

            await SendAsync(
                HttpMethod.Post, url, "version", accessToken,
                JsonConvert.SerializeObject(version), httpClient);

            // The version is still created when no task list is given.
            if (taskNumbers == null)
                return;

            foreach (string taskNumber in taskNumbers)
            {
                // The value is an array with one object, {"name": releaseName}.
                JiraIssueFieldUpdate update = JiraIssueFieldUpdate.Create(
                    "fixVersions",
                    new object[] { new Dictionary<string, string> { { "name", releaseName } } });

                // The result is ignored: a task that cannot be updated is logged by
                // TryUpdateFieldAsync, and the loop goes on.
                await TryUpdateFieldAsync(
                    url, accessToken, projectKey, taskNumber, update, httpClient);
            }
        }

        /// <summary>
        /// Gives the numbers of the project's issues whose fix version is the release.
        /// </summary>
        internal static async Task<List<string>> GetReleaseTasksAsync(
            string url, string accessToken,
            string projectKey, string releaseName,
            HttpClient httpClient)
        {
            string jql = string.Format(
                "project = \"{0}\" AND fixVersion = \"{1}\"", projectKey, releaseName);

            // Only one request is made, so at most 1000 issues, or fewer if the server caps the
            // page size, are read.
            string response = await SendAsync(
                HttpMethod.Get, url,
                "search?fields=key&maxResults=1000&jql=" + Uri.EscapeDataString(jql),
                accessToken, null, httpClient);

            JiraIssuesResponse issues =
                JsonConvert.DeserializeObject<JiraIssuesResponse>(response);

            if (issues == null || issues.ReleaseTasks == null)
                return new List<string>();

            // The prefix is removed case-insensitively, so "PRJ-12" gives "12". A key with another
            // prefix is returned whole.
            string prefix = projectKey + "-";
            return issues.ReleaseTasks.Select(issue =>
                issue.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    ? issue.Key.Substring(prefix.Length)
                    : issue.Key).ToList();
        }

        /// <summary>
        /// Matching goes in two passes: first any transition whose target status has the name, then
        /// any transition whose own name matches, both ignoring case. The first hit wins, so a
        /// target-status match beats an earlier name match.
        /// </summary>
        static JiraTransition FindTransition(JiraTransitionsResult transitions, string status)
        {
            if (transitions == null || transitions.Transitions == null)
                return null;

            foreach (JiraTransition transition in transitions.Transitions)
            {
                if (transition.To != null && string.Equals(
                        transition.To.Name, status, StringComparison.OrdinalIgnoreCase))
                    return transition;
            }

            return transitions.Transitions.FirstOrDefault(t => string.Equals(
                t.Name, status, StringComparison.OrdinalIgnoreCase));
        }

        static string GetTokenText(JToken field)
        {
            if (field == null || field.Type == JTokenType.Null)
                return null;

            // Non-object tokens go out as text: a string without quotes, and an array as its JSON.
            if (field.Type != JTokenType.Object)
                return field.ToString();

            // Properties are tried in this order. For example, {"name":"Done"} gives "Done", and a
            // user object with only displayName gives that name. An object with none of these
            // properties falls through to compact JSON.
            foreach (string property in new[] { "name", "value", "displayName", "key" })
            {
                JToken value = field[property];
                if (value != null && value.Type != JTokenType.Null)
                    return value.ToString();
            }

            return field.ToString(Formatting.None);
        }

        static string GetIssueKey(string projectKey, string taskNumber)
        {
            // With no project key, the task number is used as the whole key, for example when
            // "PRJ-12" is passed in already.
            if (string.IsNullOrEmpty(projectKey))
                return taskNumber;

            return projectKey + "-" + taskNumber;
        }

        /// <summary>
        /// A reply with an error status throws with the status and the body Jira sent.
        /// </summary>
        static async Task<string> SendAsync(
            HttpMethod method, string url, string endpoint, string accessToken,
            string jsonBody, HttpClient httpClient)
        {
            Uri requestUri = new Uri(url.TrimEnd('/') + REST_PATH + endpoint);

            using (HttpRequestMessage request = new HttpRequestMessage(method, requestUri))
            {
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Basic", accessToken);
                request.Headers.Accept.ParseAdd("application/json");

                // GET requests pass a null body and are sent without content.
                if (jsonBody != null)
                    request.Content = new StringContent(
                        jsonBody, Encoding.UTF8, "application/json");

                using (HttpResponseMessage response = await httpClient.SendAsync(request))
                {
                    // The body is read before the status check so that the exception can quote
                    // what Jira sent.
                    string content = await response.Content.ReadAsStringAsync();

                    if (!response.IsSuccessStatusCode)
                        throw new Exception(string.Format(
                            "Jira answered {0} ({1}) to {2} {3}: {4}",
                            (int)response.StatusCode, response.StatusCode,
                            method, requestUri, content));

                    return content;
                }
            }
        }

        const string REST_PATH = "/rest/api/2/";

        static readonly ILog mLog = LogManager.GetLogger("jirarestclient");
    }
}
