/*
 * Talks to a Jira REST API over HttpWebRequest with Basic authentication. It builds JQL search
 * queries from the issue-tracker configuration and moves issues through workflow transitions. Each
 * entry point builds a relative path, and every call goes through TryRequest. TryRequest resolves
 * the path against the configured host and REST URL, writes a JSON body for non-GET calls and
 * returns the raw response text, while TryGet adds JSON deserialization on top. Once a request
 * fails with 401 or 400, the instance records it and skips later requests without touching the
 * network. Task searches try the search/jql endpoint first and fall back to the older search
 * endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using log4net;
using System.Linq;

using Codice.Client.IssueTracker;

namespace Codice.Client.IssueTracker.Jira
{
    internal class JiraRestClient
    {
        /// <summary>
        /// Reads the maximum number of tasks per search from the configuration and uses 50 when it
        /// cannot be read. The serializer settings built here serve both request bodies and
        /// response parsing, so JSON member names are camelCase and null members are left out when
        /// writing.
        /// </summary>
        public JiraRestClient(IssueTrackerConfiguration config)
        {
            mConfiguration = config;
            mbHasAuthErrors = false;

            if (!JiraConfiguration.TryGetMaxReturnedResultsValue(config, out mMaxReturnedTasks))
            {
                mMaxReturnedTasks = 50;
            }

            mSerializerSettings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            };
        }

        /// <summary>
        /// Reads a user preference from the mypreferences endpoint and returns the raw response
        /// body, not deserialized JSON. It returns null when the request fails or an auth error has
        /// been recorded.
        /// </summary>
        public string GetFormatData()
        {
            return GetProperty(Constants.FORMAT_DATA_PROPNAME);
        }

        public string GetDiffChangesetURL()
        {
            return GetProperty(Constants.DIFF_CHANGESET_URL_PROPNAME);
        }

        /// <summary>
        /// Lists unresolved issues filtered by project and issue type. It returns null when both
        /// search endpoints fail.
        /// </summary>
        internal JiraIssue[] GetPendingTasks()
        {
            string conditions = QueryConditions.GetForPendingTasks(mConfiguration);
            return DoGetTasks(conditions);
        }

        internal JiraIssue[] GetTasksByStatus(string status)
        {
            string conditions = QueryConditions.GetForTasksByStatus(mConfiguration, status);
            return DoGetTasks(conditions);
        }

        /// <summary>
        /// The assignee first goes through SolveAssignee, so an email address can be turned into
        /// the user name Jira knows before it goes into the JQL assignee condition.
        /// </summary>
        internal JiraIssue[] GetPendingTasks(string assignee)
        {
            string conditions = QueryConditions.GetForPendingTasksByAssignee(
                mConfiguration, SolveAssignee(assignee));

            return DoGetTasks(conditions);
        }

        /// <summary>
        /// Moves the task through the first transition whose target status has the 'indeterminate'
        /// category or is named 'In Progress'.
        /// </summary>
        internal bool PerformStartProgressStatusTransition(string taskId)
        {
            return PerformStatusTransition(
                taskId,
                Constants.IN_PROGRESS_STATUS_KEY,
                Constants.IN_PROGRESS_STATUS_NAME);
        }

        /// <summary>
        /// With an empty key, the category-key check matches only a status whose category key is
        /// itself empty. In practice the target is found by the status name or the status category
        /// name.
        /// </summary>
        internal bool PerformStatusTransition(string taskId, string targetStatus)
        {
            return PerformStatusTransition(taskId, string.Empty, targetStatus);
        }

        /// <summary>
        /// Only values containing '@' are looked up. The user search runs with an empty query, and
        /// the first user whose email matches case-insensitively supplies its Name, or its email
        /// when Name is empty. With no match, the input is returned unchanged.
        /// </summary>
        string SolveAssignee(string assignee)
        {
            if (string.IsNullOrEmpty(assignee))
                return assignee;

            if (!assignee.Contains('@'))
                return assignee;

            JiraUser[] users;
            if (!TryGet(Constants.CLOUD_USERS_QUERY_URL, out users))
            {
                // assume this is a server version
                mbHasAuthErrors = false;
                return assignee;
            }

            foreach (JiraUser user in users)
            {
                if (!string.Equals(assignee, user.EmailAddress, StringComparison.InvariantCultureIgnoreCase))
                    continue;

                if (!string.IsNullOrEmpty(user.Name))
                    return user.Name;

                return user.EmailAddress;
            }

            return assignee;
        }

        /// <summary>
        /// Resolves the issue key and GETs the transitions available for it. It then POSTs the
        /// first matching transition back to the same path. It returns false when no transition
        /// leads to the target or when either request fails.
        /// </summary>
        bool PerformStatusTransition(string taskId, string targetStatusKey, string targetStatusName)
        {
            string issueKey = JiraConfiguration.GetIssueKey(taskId, mConfiguration);

            string queryPath = string.Format(Constants.TRANSITION_URL, issueKey);
            JiraTransitionAction action = GetTransitionActionToTargetStatus(
                queryPath, targetStatusKey, targetStatusName);

            if (action == null)
            {
                mLog.WarnFormat(
                    "Unable to find a suitable transition to target status '{0}' " +
                    "(key '{1}') for task '{2}'",
                    targetStatusName, targetStatusKey, taskId);
                return false;
            }

            string response;
            return TryRequest(queryPath, HttpMethods.POST, action, out response);
        }

        /// <summary>
        /// Returns null when the request, the empty-body check or deserialization fails.
        /// </summary>
        internal JiraIssue GetJiraIssue(string issueKey)
        {
            string queryPath = string.Format(Constants.ISSUE_URL, issueKey);

            JiraIssue issue;
            if (!TryGet(queryPath, out issue))
                return null;

            return issue;
        }

        internal JiraStatus[] GetStatuses()
        {
            JiraStatus[] statuses;
            // 'status' is resolved relative to the REST base, so this lists the statuses the
            // server returns. CheckConnection treats a non-null result as proof of connectivity.
            if (TryGet("status", out statuses))
                return statuses;

            return null;
        }

        /// <summary>
        /// Sends the fields as a JSON 'fields' object via PUT using the camelCase settings. The
        /// request result is ignored, so a failure shows only in the log.
        /// </summary>
        internal void UpdateIssue(string issueKey, Dictionary<string, object> fields)
        {
            JiraDynamicFieldsIssue issue = new JiraDynamicFieldsIssue();
            issue.Fields = fields;

            string response;
            TryRequest(
                string.Format(Constants.ISSUE_URL, issueKey),
                HttpMethods.PUT,
                issue,
                out response);
        }

        /// <summary>
        /// POSTs the body object to the issue's comment endpoint. As in UpdateIssue, the result is
        /// discarded.
        /// </summary>
        internal void AddComment(string issueKey, string comment)
        {
            JiraComment issueComment = new JiraComment();
            issueComment.Body = comment;

            string response;
            TryRequest(
                string.Format(Constants.COMMENT_URL, issueKey),
                HttpMethods.POST,
                issueComment,
                out response);
        }

        /// <summary>
        /// Returns the first transition, in server order, whose destination status matches. It
        /// returns null when the list cannot be fetched or is absent.
        /// </summary>
        JiraTransitionAction GetTransitionActionToTargetStatus(
            string queryPath,
            string targetStatusKey,
            string targetStatusName)
        {
            JiraTransitionsResult transitionsResult;
            if (!TryGet(queryPath, out transitionsResult))
                return null;

            if (transitionsResult.Transitions == null)
                return null;

            foreach (JiraTransition transition in transitionsResult.Transitions)
            {
                if (IsTargetStatus(transition.To, targetStatusKey, targetStatusName))
                    return new JiraTransitionAction() { Transition = transition };
            }

            return null;
        }

        /// <summary>
        /// Runs three case-insensitive checks in order: status category key, status name, then
        /// status category name. For the start-progress call, a status in category 'indeterminate'
        /// matches on the first check, while a status named 'In Progress' in another category
        /// matches on the second.
        /// </summary>
        static bool IsTargetStatus(JiraStatus status,
            string targetStatusKey,
            string targetStatusName)
        {
            if (status.StatusCategory.Key.Equals(targetStatusKey, StringComparison.InvariantCultureIgnoreCase))
                return true;

            // edge case -> JiraSoftware 'in progress' state has indeterminate status category: matching by name
            if (status.Name.Equals(targetStatusName, StringComparison.InvariantCultureIgnoreCase))
                return true;

            return status.StatusCategory.Name.Equals(targetStatusName, StringComparison.InvariantCultureIgnoreCase);
        }

        string GetProperty(string propertyName)
        {
            string result;
            if (!TryRequest(string.Format("mypreferences?key={0}", propertyName), HttpMethods.GET,
                null, out result))
                return null;

            return result;
        }

        /// <summary>
        /// Example: with conditions 'status != "Done" AND project="PRJ"' and the default limit, the
        /// first path is 'search/jql?jql=status != "Done" AND project="PRJ" ORDER BY id
        /// DESC&amp;fields=summary,description,assignee,status&amp;maxResults=50'.
        /// </summary>
        JiraIssue[] DoGetTasks(string conditions)
        {
            // note that for some queries to work, '%20' has to be used instead of '+'
            string partialUri = string.Format(
                Constants.PENDING_TASKS_QUERY,
                conditions,
                mMaxReturnedTasks);

            JiraQueryResult jiraQueryResult;
            if (TryGet(partialUri, out jiraQueryResult))
                return jiraQueryResult.Issues;

            // Runs the same query against the older 'search' endpoint. It is reached when the
            // first call fails for any reason, including a recorded auth error, in which case this
            // attempt is skipped as well.
            partialUri = string.Format(
                Constants.PENDING_TASKS_QUERY_DEPRECATED,
                conditions,
                mMaxReturnedTasks);

            mLog.DebugFormat("Previous query didn't succeed. Falling back to deprecated query: [{0}]",
                partialUri);

            if (TryGet(partialUri, out jiraQueryResult))
                return jiraQueryResult.Issues;

            mLog.Debug("None of the GetTasks queries performed succeeded.");

            // Callers receive null, not an empty array, when neither query succeeds.
            return null;
        }

        Uri GetBaseRestUri()
        {
            string host = mConfiguration.GetValue("Host");
            string jiraRestUrl = mConfiguration.GetValue("REST URL");

            if (!host.EndsWith("/"))
                host = host + "/";

            if (jiraRestUrl.StartsWith("/"))
                jiraRestUrl = jiraRestUrl.Substring(1);

            return new Uri(new Uri(host), jiraRestUrl);
        }

        /// <summary>
        /// Issues a GET and deserializes the body into T. It returns false when the request fails,
        /// the body is empty, or deserialization throws; the exception is logged with its stack
        /// trace at debug level. result stays default(T) on every false return.
        /// </summary>
        bool TryGet<T>(string partialUri, out T result)
        {
            result = default(T);

            string json;
            if (!TryRequest(partialUri, HttpMethods.GET, null, out json))
                return false;

            if (string.IsNullOrEmpty(json))
                return false;

            try
            {
                result = JsonConvert.DeserializeObject<T>(
                    json,
                    mSerializerSettings);

                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Unable to deserialize object '{0}' from '{1}': {2}",
                    typeof(T), partialUri, ex.Message);

                mLog.DebugFormat("Stack trace:{0}{1}",
                    Environment.NewLine, ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Returns false with no network traffic once an auth error has been recorded. True means a
        /// response object was read. For PUT and POST the body can be empty and the call still
        /// counts as a success.
        /// </summary>
        bool TryRequest(
            string partialUri,
            string httpMethod,
            object content,
            out string response)
        {
            response = null;

            if (mbHasAuthErrors)
                return false;

            HttpWebRequest request = CreateAuthenticatedRequest(
                partialUri, httpMethod);

            try
            {
                // write content... this code works for PUT/POST/DELETE and any other method with content
                // (they can be added with a '&&' to the condition)
                if (httpMethod != HttpMethods.GET &&
                    content != null)
                {
                    // The body is written and its stream closed before GetResponse is called,
                    // because the request content must be complete before the response is
                    // requested.
                    using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                    {
                        writer.Write(
                            JsonConvert.SerializeObject(content, Formatting.None, mSerializerSettings));

                        writer.Flush();
                    }
                }

                // read response.. the response string will be empty, except for GET operations
                using (HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse)
                {
                    response = ReadResponse(httpResponse);
                }

                return response != null;
            }
            catch (Exception ex)
            {
                // Any exception, whether a network or HTTP error, ends up here. A 401 or 400
                // response also sets the auth flag, so later requests on this instance are
                // skipped.
                LogException(ex,
                    "There was a problem performing {0} {1}", httpMethod, request.RequestUri);
                if (IsAuthError(ex))
                    mbHasAuthErrors = true;

                return false;
            }
        }

        /// <summary>
        /// Every request carries the cached Basic credentials and a JSON content type. Default
        /// network credentials go to the proxy only when a proxy is set and the configuration asks
        /// for them.
        /// </summary>
        HttpWebRequest CreateAuthenticatedRequest(string partialUri, string method)
        {
            HttpWebRequest request = WebRequest.Create(
                new Uri(GetBaseRestUri(), partialUri)) as HttpWebRequest;

            request.Headers.Add(
                string.Format("Authorization: Basic {0}", GetAccessToken()));

            request.ContentType = "application/json";
            request.Accept = "*/*";

            request.Method = method;

            if (request.Proxy != null && JiraExtension.ShouldUseDefaultProxyCredentials(mConfiguration))
                request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

            return request;
        }

        /// <summary>
        /// Builds Base64 of UTF-8 'user:password' on first use and caches it for the life of this
        /// instance. Configuration changes made after the first request are therefore not picked
        /// up.
        /// </summary>
        string GetAccessToken()
        {
            if (mAccessToken != null)
                return mAccessToken;

            string user = JiraExtension.GetUser(mConfiguration);
            string password = JiraExtension.GetPassword(mConfiguration);

            mAccessToken = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
                string.Format("{0}:{1}", user, password)));

            return mAccessToken;
        }

        /// <summary>
        /// Reads the whole body as text. It returns null only when there is no response, which
        /// TryRequest treats as failure.
        /// </summary>
        static string ReadResponse(WebResponse response)
        {
            if (response == null)
                return null;

            using (StreamReader responseReader = new StreamReader(response.GetResponseStream()))
            {
                return responseReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Logs the message and exception at error level and the stack trace at debug level. For a
        /// WebException it also logs the server's response body.
        /// </summary>
        static void LogException(Exception ex, string message, params object[] args)
        {
            mLog.ErrorFormat("{0}: {1}", string.Format(message, args), ex.Message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

            WebException webEx = ex as WebException;
            if (webEx == null)
                return;

            mLog.ErrorFormat("Response from the server: {0}", ReadResponse(webEx.Response));
        }

        /// <summary>
        /// Only a WebException carrying an HTTP response can count. A 401 always does, and a 400 is
        /// treated the same way.
        /// </summary>
        static bool IsAuthError(Exception ex)
        {
            if (!(ex is WebException))
                return false;

            HttpWebResponse response = ((WebException)ex).Response as HttpWebResponse;

            if (response == null)
                return false;

            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return true;

            // Jira tends to respond BadRequest when there's an authentication problem.. weird but true
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                mLog.Debug("Assuming 400 as Unauthorized.");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds JQL condition strings. Configured values are URI-escaped, so a space becomes %20,
        /// and empty parts are dropped before joining with ' AND '.
        /// </summary>
        static class QueryConditions
        {
            internal static string GetForPendingTasks(IssueTrackerConfiguration config)
            {
                return JoinConditions(
                    GetNotResolvedStatusCondition(config),
                    GetProjectCondition(config),
                    GetIssueTypeCondition(config));
            }

            internal static string GetForTasksByStatus(IssueTrackerConfiguration config, string status)
            {
                string statusCondition = GetStatusCondition(status);

                return JoinConditions(
                    statusCondition,
                    GetProjectCondition(config),
                    GetIssueTypeCondition(config));
            }

            /// <summary>
            /// Example, with no resolved states configured, project 'PRJ', assignee 'someone' and
            /// types 'Bug': 'status != "Done" AND project="PRJ" AND assignee = "someone" AND
            /// issueType in ('Bug')'.
            /// </summary>
            internal static string GetForPendingTasksByAssignee(
                IssueTrackerConfiguration config, string assignee)
            {
                return JoinConditions(
                    GetNotResolvedStatusCondition(config),
                    GetProjectCondition(config),
                    GetAssignedPendingTasksCondition(assignee),
                    GetIssueTypeCondition(config));
            }

            /// <summary>
            /// Because null or empty parts are skipped, an all-empty input yields an empty string
            /// rather than a dangling ' AND '.
            /// </summary>
            static string JoinConditions(params string[] conditions)
            {
                // Remove any empty conditions before joining
                var conditionsList = new List<string>(conditions);

                return string.Join(
                    CONDITION_JOIN,
                    conditionsList.Where(s => !string.IsNullOrEmpty(s)).ToArray());
            }

            /// <summary>
            /// A null or empty assignee adds no condition.
            /// </summary>
            static string GetAssignedPendingTasksCondition(string assignee)
            {
                if (!string.IsNullOrEmpty(assignee))
                    return string.Format(USER_CONDITION, Uri.EscapeDataString(assignee));

                return string.Empty;
            }

            /// <summary>
            /// The key is escaped, so 'My Proj' gives 'project="My%20Proj"'.
            /// </summary>
            static string GetProjectCondition(IssueTrackerConfiguration config)
            {
                string projectKey = config.GetValue("Project Key");

                // MULTIPLE_PROJECTS is a key used in setconfiguration requests to request
                // tasks from multiple projects.. but in this context it means no project condition
                if (projectKey == "MULTIPLE_PROJECTS")
                    return string.Empty;

                return string.Format(PROJECT_CONDITION,
                    Uri.EscapeDataString(projectKey));
            }

            /// <summary>
            /// Splits the comma-separated list, trims each entry, drops blank ones, and
            /// single-quotes each escaped type. Example: ' Bug, ,New Feature ' gives "issueType in
            /// ('Bug','New%20Feature')". A list made only of commas gives no condition.
            /// </summary>
            static string GetIssueTypeCondition(IssueTrackerConfiguration config)
            {
                string issueTypes = config.GetValue("Issue types").Trim();

                if (string.IsNullOrEmpty(issueTypes))
                {
                    // no need for any condition
                    return string.Empty;
                }

                string[] issues = issueTypes.Split(',');

                List<string> typesToQuery = new List<string>();

                foreach (string type in issues)
                {
                    string actionToAdd = type.Trim();
                    if (string.IsNullOrEmpty(actionToAdd))
                        continue;

                    typesToQuery.Add(string.Format(
                        "'{0}'", Uri.EscapeDataString(actionToAdd)));
                }

                if (typesToQuery.Count == 0)
                {
                    // no need for any condition
                    return string.Empty;
                }

                return string.Format(ISSUE_TYPE_CONDITION, string.Join(",", typesToQuery.ToArray()));
            }

            /// <summary>
            /// A null or empty status yields 'status=""'. Otherwise the value is escaped, so 'In
            /// Review' gives 'status="In%20Review"'.
            /// </summary>
            static string GetStatusCondition(string status)
            {
                if (string.IsNullOrEmpty(status))
                    return string.Format(STATUS_EQUAL_CONDITION, status);

                return string.Format(STATUS_EQUAL_CONDITION, Uri.EscapeDataString(status));
            }

            /// <summary>
            /// Excludes each configured resolved state, and excludes only 'Done' when nothing is
            /// configured. Example: 'Done, Closed' gives 'status != "Done" AND status != "Closed"'.
            /// A value made only of commas leaves no state, so the result is empty and no status
            /// filter applies.
            /// </summary>
            static string GetNotResolvedStatusCondition(IssueTrackerConfiguration config)
            {
                string resolvedStatuses = config.GetValue("Resolved issue states");
                resolvedStatuses = resolvedStatuses.Trim();

                if (string.IsNullOrEmpty(resolvedStatuses))
                {
                    return string.Format(STATUS_NOT_EQUAL_CONDITION, "Done");
                }

                string[] statusesFromConfig = resolvedStatuses.Split(',');
                List<string> statusesToIgnore = new List<string>();

                foreach (string status in statusesFromConfig)
                {
                    string actionToAdd = status.Trim();
                    if (actionToAdd == string.Empty)
                        continue;

                    statusesToIgnore.Add(string.Format(
                        STATUS_NOT_EQUAL_CONDITION,
                        Uri.EscapeDataString(actionToAdd)));
                }

                return JoinConditions(statusesToIgnore.ToArray());
            }

            const string PROJECT_CONDITION = "project=\"{0}\"";
            const string USER_CONDITION = "assignee = \"{0}\"";
            const string ISSUE_TYPE_CONDITION = "issueType in ({0})";

            const string CONDITION_JOIN = " AND ";

            const string STATUS_NOT_EQUAL_CONDITION = "status != \"{0}\"";
            const string STATUS_EQUAL_CONDITION = "status=\"{0}\"";
        }

        /// <summary>
        /// Its single member serializes as 'fields' under the camelCase settings, which gives the
        /// body shape an issue update expects.
        /// </summary>
        class JiraDynamicFieldsIssue
        {
            public Dictionary<string, object> Fields;
        }

        static class Constants
        {
            internal const string FORMAT_DATA_PROPNAME = "plastic.formatdata";
            internal const string DIFF_CHANGESET_URL_PROPNAME = "plastic.diffchangeset.url";

            /// <summary>
            /// Both queries take the JQL conditions as {0} and the result limit as {1}; only the
            /// endpoint path differs.
            /// </summary>
            internal const string PENDING_TASKS_QUERY_DEPRECATED = "search?jql={0} ORDER BY id DESC&" +
                "fields=summary,description,assignee,status&maxResults={1}";

            internal const string PENDING_TASKS_QUERY = "search/jql?jql={0} ORDER BY id DESC&" +
                "fields=summary,description,assignee,status&maxResults={1}";

            internal const string ISSUE_URL = "issue/{0}";
            internal const string TRANSITION_URL = "issue/{0}/transitions";
            internal const string COMMENT_URL = "issue/{0}/comment";
            /// <summary>
            /// Queried with an empty search term. SolveAssignee scans whatever users come back for
            /// a matching email.
            /// </summary>
            internal const string CLOUD_USERS_QUERY_URL = "user/search?query=";

            internal const string IN_PROGRESS_STATUS_KEY = "indeterminate";
            internal const string IN_PROGRESS_STATUS_NAME = "In Progress";
        }

        static class HttpMethods
        {
            internal const string GET = "GET";
            internal const string POST = "POST";
            internal const string PUT = "PUT";
        }

        readonly JsonSerializerSettings mSerializerSettings;

        readonly IssueTrackerConfiguration mConfiguration;
        readonly int mMaxReturnedTasks;

        /// <summary>
        /// Filled lazily by GetAccessToken.
        /// </summary>
        string mAccessToken;
        /// <summary>
        /// Once true, TryRequest fails immediately. It is set when IsAuthError matches and cleared
        /// only in SolveAssignee.
        /// </summary>
        bool mbHasAuthErrors;

        static readonly ILog mLog = LogManager.GetLogger("jiraextensionrest");
    }
}
