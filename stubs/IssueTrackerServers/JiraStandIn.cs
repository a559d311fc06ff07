// Stand-in for a Jira server's REST API v2, the part the Jira extension and the Jira plug
// call: GET <rest url>/issue/<KEY>, and GET and POST <rest url>/issue/<KEY>/transitions, with
// Basic authentication. It keeps its issues and its workflow's transitions in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

using Newtonsoft.Json.Linq;

namespace IssueTrackerServers
{
    /// <summary>
    /// Answers only GET on an issue and GET or POST on its transitions, with 404 for any other
    /// method or path, where the real Jira REST API also offers editing, creating and searching
    /// issues, among others.
    /// </summary>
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

        public void AddTransition(string name, string toStatus)
        {
            lock (mIssues)
                mTransitions.Add(new KeyValuePair<string, string>(name, toStatus));
        }

        public TrackerTask GetIssue(string key)
        {
            lock (mIssues)
                return mIssues.TryGetValue(key, out TrackerTask task) ? task : null;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != mExpectedAuthorization)
            {
                Reply(response, 401, "application/json", "{\"errorMessages\":[\"Unauthorized\"]}");
                return;
            }

            string path = request.Url.AbsolutePath;

            bool isTransitions = path.EndsWith(TRANSITIONS);

            if (!path.StartsWith(REST_PATH + "issue/") ||
                (request.HttpMethod != "GET" && !(isTransitions && request.HttpMethod == "POST")))
            {
                Reply(response, 404, "application/json", "{\"errorMessages\":[\"Not found\"]}");
                return;
            }

            string key = path.Substring((REST_PATH + "issue/").Length);

            if (isTransitions)
                key = key.Substring(0, key.Length - TRANSITIONS.Length);

            TrackerTask task = GetIssue(key);

            if (task == null)
            {
                Reply(response, 404, "application/json",
                    "{\"errorMessages\":[\"Issue does not exist\"]}");
                return;
            }

            if (isTransitions)
            {
                HandleTransitions(request, response, task);
                return;
            }

            // Carries only these fields and no numeric id, where a real Jira issue also has its id
            // and many more fields.
            JObject issue = new JObject(
                new JProperty("key", key),
                new JProperty("self", BaseUrl + REST_PATH + "issue/" + key),
                new JProperty("fields", new JObject(
                    new JProperty("summary", task.Title),
                    new JProperty("description", task.Description),
                    new JProperty("status", new JObject(new JProperty("name", task.Status))),
                    new JProperty("resolution", task.Resolution == null ?
                        null : new JObject(new JProperty("name", task.Resolution))),
                    new JProperty("assignee", task.Owner == null ?
                        null : new JObject(new JProperty("name", task.Owner))))));

            Reply(response, 200, "application/json", issue.ToString());
        }

        // The transitions offered are those that lead away from the issue's status; their id is
        // their place in the workflow, from 1.
        void HandleTransitions(
            HttpListenerRequest request, HttpListenerResponse response, TrackerTask task)
        {
            // Any transition whose target differs from the current status is accepted, where a
            // real Jira workflow allows a transition only from the statuses it is defined for.
            if (request.HttpMethod == "POST")
            {
                JObject action = JObject.Parse(ReadBody(request));
                int id = (int)action["transition"]["id"];

                lock (mIssues)
                {
                    if (id < 1 || id > mTransitions.Count || mTransitions[id - 1].Value == task.Status)
                    {
                        Reply(response, 400, "application/json",
                            "{\"errorMessages\":[\"Transition id is not valid\"]}");
                        return;
                    }

                    task.Status = mTransitions[id - 1].Value;
                    task.Resolution = (string)action["fields"]?["resolution"]?["name"];
                }

                response.StatusCode = 204;
                return;
            }

            JArray transitions = new JArray();

            lock (mIssues)
            {
                for (int i = 0; i < mTransitions.Count; i++)
                {
                    if (mTransitions[i].Value == task.Status)
                        continue;

                    transitions.Add(new JObject(
                        new JProperty("id", (i + 1).ToString()),
                        new JProperty("name", mTransitions[i].Key),
                        new JProperty("to", new JObject(
                            new JProperty("name", mTransitions[i].Value)))));
                }
            }

            Reply(response, 200, "application/json",
                new JObject(new JProperty("transitions", transitions)).ToString());
        }

        const string TRANSITIONS = "/transitions";

        readonly List<KeyValuePair<string, string>> mTransitions =
            new List<KeyValuePair<string, string>>();
        readonly string mExpectedAuthorization;
        readonly Dictionary<string, TrackerTask> mIssues = new Dictionary<string, TrackerTask>();
    }
}
