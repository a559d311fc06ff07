// Stand-in for a Jenkins server's remote API, the calls the Jenkins plug makes with Basic
// authentication: POST job/<name>/buildWithParameters (form parameters; the queued item's URL in
// the Location header), GET queue/item/<id>/api/json (the build's URL once it left the queue)
// and GET job/<name>/<number>/api/json (building, result). Jobs and builds are kept in memory; a
// queued build runs the job over its parameters when RunQueuedBuilds is called.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;

using IssueTrackerServers;
using Newtonsoft.Json.Linq;

namespace JenkinsServer
{
    public class JenkinsStandIn : StandInHttpServer
    {
        public JenkinsStandIn(string user, string password)
        {
            mExpectedAuthorization = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(user + ":" + password));
        }

        // The job gets the build's parameters and tells whether the build succeeded.
        public void AddJob(string name, Func<Dictionary<string, string>, bool> job)
        {
            lock (mBuilds)
                mJobs[name] = job;
        }

        /// <summary>
        /// Queued builds run only when this is called, and each runs to its result inside the call,
        /// unlike Jenkins, which starts queued builds on its own as executors free up.
        /// </summary>
        public void RunQueuedBuilds()
        {
            lock (mBuilds)
            {
                foreach (Build build in mBuilds)
                {
                    if (build.Number != 0)
                        continue;

                    mLastBuildNumbers.TryGetValue(build.Job, out int number);
                    mLastBuildNumbers[build.Job] = build.Number = number + 1;
                    build.Result = mJobs[build.Job](build.Parameters) ? "SUCCESS" : "FAILURE";
                }
            }
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != mExpectedAuthorization)
            {
                Reply(response, 401, "text/plain", "Unauthorized");
                return;
            }

            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');

            lock (mBuilds)
            {
                if (request.HttpMethod == "POST" && path.Length == 3 && path[0] == "job" &&
                    path[2] == "buildWithParameters" && mJobs.ContainsKey(path[1]))
                {
                    // Build parameters are read only from the form body, and any given in the
                    // query string are ignored, while Jenkins also accepts them from the query
                    // string of buildWithParameters.
                    Queue(path[1], HttpUtility.ParseQueryString(ReadBody(request)));
                    response.Headers["Location"] = BaseUrl + "/queue/item/" + mBuilds.Count + "/";
                    Reply(response, 201, "text/plain", string.Empty);
                    return;
                }

                JObject answer = null;

                if (request.HttpMethod == "GET" && path.Length == 5 && path[0] == "queue" &&
                    int.TryParse(path[2], out int id) && id >= 1 && id <= mBuilds.Count)
                    answer = QueuedItem(mBuilds[id - 1]);
                else if (request.HttpMethod == "GET" && path.Length == 5 && path[0] == "job")
                    answer = BuildStatus(path[1], path[2]);

                if (answer == null)
                {
                    Reply(response, 404, "text/plain", "Not found");
                    return;
                }

                Reply(response, 200, "application/json", answer.ToString());
            }
        }

        void Queue(string job, NameValueCollection parameters)
        {
            Build build = new Build { Job = job };

            foreach (string name in parameters.AllKeys)
            {
                if (name != null)
                    build.Parameters[name] = parameters[name];
            }

            mBuilds.Add(build);
        }

        JObject QueuedItem(Build build)
        {
            if (build.Number == 0)
                return new JObject(new JProperty("why", "Waiting for next available executor"));

            return new JObject(new JProperty("executable", new JObject(
                new JProperty("number", build.Number),
                new JProperty("url", BaseUrl + "/job/" + build.Job + "/" + build.Number + "/"))));
        }

        JObject BuildStatus(string job, string number)
        {
            // The build number must match as a decimal string, so permalinks such as lastBuild get
            // a 404 here, while Jenkins resolves them.
            Build build = mBuilds.Find(b => b.Job == job && b.Number.ToString() == number);

            if (build == null)
                return null;

            // A build in this stub has a number only once it has finished, so building is always
            // false, whereas Jenkins reports true while a build runs.
            return new JObject(
                new JProperty("building", false),
                new JProperty("result", build.Result));
        }

        class Build
        {
            internal string Job;
            internal int Number;
            internal string Result;
            internal Dictionary<string, string> Parameters = new Dictionary<string, string>();
        }

        readonly string mExpectedAuthorization;
        readonly Dictionary<string, Func<Dictionary<string, string>, bool>> mJobs =
            new Dictionary<string, Func<Dictionary<string, string>, bool>>();
        readonly Dictionary<string, int> mLastBuildNumbers = new Dictionary<string, int>();
        readonly List<Build> mBuilds = new List<Build>();
    }
}
