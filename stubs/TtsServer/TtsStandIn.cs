// Stand-in for the task tracking system the tts plug talks to, the calls it makes with Basic
// authentication: GET api/tasks/<number> (the task's fields as JSON), POST
// api/tasks/<number>/status (form field "status"), POST api/releases (JSON: project, name,
// comment, tasks) and GET release/<name> (the release page, linking each task as task/<number>).
// Tasks and releases are kept in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

using IssueTrackerServers;
using Newtonsoft.Json.Linq;

namespace TtsServer
{
    public class TtsStandIn : StandInHttpServer
    {
        public TtsStandIn(string user, string password)
        {
            mExpectedAuthorization = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public void AddTask(string number, string title, string status)
        {
            lock (mTasks)
                mTasks[number] = new JObject(new JProperty("title", title), new JProperty("status", status));
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != mExpectedAuthorization)
            {
                Reply(response, 401, "text/plain", "Unauthorized");
                return;
            }

            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            lock (mTasks)
            {
                if (request.HttpMethod == "GET" && path.Length == 3 && path[0] == "api" && path[1] == "tasks" &&
                    mTasks.TryGetValue(path[2], out JObject task))
                {
                    Reply(response, 200, "application/json", task.ToString());
                    return;
                }

                if (request.HttpMethod == "POST" && path.Length == 4 && path[0] == "api" && path[1] == "tasks" &&
                    path[3] == "status" && mTasks.TryGetValue(path[2], out task))
                {
                    task["status"] = HttpUtility.ParseQueryString(ReadBody(request))["status"];
                    Reply(response, 200, "application/json", task.ToString());
                    return;
                }

                if (request.HttpMethod == "POST" && path.Length == 2 && path[0] == "api" && path[1] == "releases")
                {
                    JObject release = JObject.Parse(ReadBody(request));
                    mReleases[(string)release["name"]] = release;
                    Reply(response, 201, "application/json", release.ToString());
                    return;
                }

                if (request.HttpMethod == "GET" && path.Length == 2 && path[0] == "release" &&
                    mReleases.TryGetValue(path[1], out JObject found))
                {
                    Reply(response, 200, "text/html", "<html><body><h1>" + found["name"] + "</h1>" +
                        string.Concat(found["tasks"].Select(t => "<a href=\"" + BaseUrl + "/task/" + t + "\">" + t + "</a>")) +
                        "</body></html>");
                    return;
                }
            }

            Reply(response, 404, "text/plain", "Not found");
        }

        readonly string mExpectedAuthorization;
        readonly Dictionary<string, JObject> mTasks = new Dictionary<string, JObject>();
        readonly Dictionary<string, JObject> mReleases = new Dictionary<string, JObject>();
    }
}
