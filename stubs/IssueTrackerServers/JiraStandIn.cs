// Stand-in for a Jira server's REST API v2, the part the Jira extension reads: GET
// <rest url>/issue/<KEY> with Basic authentication. It keeps its issues in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using Newtonsoft.Json.Linq;

namespace IssueTrackerServers
{
    public class JiraStandIn : StandInHttpServer
    {
        public const string REST_PATH = "/rest/api/2/";

        public JiraStandIn(string user, string password)
        {
            mExpectedAuthorization = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public void AddIssue(string key, TrackerTask task)
        {
            lock (mIssues)
                mIssues[key] = task;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != mExpectedAuthorization)
            {
                Reply(response, 401, "application/json", "{\"errorMessages\":[\"Unauthorized\"]}");
                return;
            }

            string path = request.Url.AbsolutePath;

            if (request.HttpMethod != "GET" || !path.StartsWith(REST_PATH + "issue/"))
            {
                Reply(response, 404, "application/json", "{\"errorMessages\":[\"Not found\"]}");
                return;
            }

            string key = path.Substring((REST_PATH + "issue/").Length);
            TrackerTask task;

            lock (mIssues)
                mIssues.TryGetValue(key, out task);

            if (task == null)
            {
                Reply(response, 404, "application/json",
                    "{\"errorMessages\":[\"Issue does not exist\"]}");
                return;
            }

            JObject issue = new JObject(
                new JProperty("key", key),
                new JProperty("self", BaseUrl + REST_PATH + "issue/" + key),
                new JProperty("fields", new JObject(
                    new JProperty("summary", task.Title),
                    new JProperty("description", task.Description),
                    new JProperty("status", new JObject(new JProperty("name", task.Status))),
                    new JProperty("assignee", task.Owner == null ?
                        null : new JObject(new JProperty("name", task.Owner))))));

            Reply(response, 200, "application/json", issue.ToString());
        }

        readonly string mExpectedAuthorization;
        readonly Dictionary<string, TrackerTask> mIssues = new Dictionary<string, TrackerTask>();
    }
}
