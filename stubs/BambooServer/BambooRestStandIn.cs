// Stand-in for a Bamboo server's REST API, the calls the Bamboo plug makes with Basic
// authentication: POST rest/api/latest/queue/<PLAN> (plan variables in the query) and
// GET rest/api/latest/result/<PLAN>-<number>. It keeps its plans and builds in memory; a
// queued build runs the plan's job over its variables when RunQueuedBuilds is called.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;

using IssueTrackerServers;

namespace BambooServer
{
    public class BambooRestStandIn : StandInHttpServer
    {
        public const string REST_PATH = "/rest/api/latest/";

        public BambooRestStandIn(string user, string password)
        {
            mExpectedAuthorization = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(user + ":" + password));
        }

        // The job gets the build's variables and tells whether the build succeeded.
        public void AddPlan(string planKey, Func<Dictionary<string, string>, bool> job)
        {
            lock (mBuilds)
                mPlans[planKey] = job;
        }

        public void RunQueuedBuilds()
        {
            lock (mBuilds)
            {
                foreach (Build build in mBuilds.Values)
                {
                    if (build.LifeCycleState != "Queued")
                        continue;

                    // Each queued build goes straight to Finished with Successful or Failed in
                    // this stub. A real Bamboo server first reports the Pending and InProgress
                    // states while the build waits for an agent and runs.
                    build.BuildState = mPlans[build.PlanKey](build.Variables)
                        ? "Successful" : "Failed";
                    build.LifeCycleState = "Finished";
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

            string path = request.Url.AbsolutePath;
            XElement result;

            lock (mBuilds)
            {
                if (request.HttpMethod == "POST" && path.StartsWith(REST_PATH + "queue/"))
                    result = Queue(path.Substring((REST_PATH + "queue/").Length), request.Url.Query);
                else if (request.HttpMethod == "GET" && path.StartsWith(REST_PATH + "result/"))
                    result = GetResult(path.Substring((REST_PATH + "result/").Length));
                else
                    result = null;
            }

            if (result == null)
            {
                Reply(response, 404, "application/xml", "<status-code>404</status-code>");
                return;
            }

            Reply(response, 200, "application/xml", result.ToString());
        }

        XElement Queue(string planKey, string query)
        {
            if (!mPlans.ContainsKey(planKey))
                return null;

            NameValueCollection parameters = HttpUtility.ParseQueryString(query);
            Build build = new Build { PlanKey = planKey, LifeCycleState = "Queued" };

            foreach (string name in parameters.AllKeys)
            {
                if (name != null && name.StartsWith(VARIABLE_PREFIX))
                    build.Variables[name.Substring(VARIABLE_PREFIX.Length)] = parameters[name];
            }

            mLastBuildNumbers.TryGetValue(planKey, out int number);
            mLastBuildNumbers[planKey] = ++number;
            mBuilds[planKey + "-" + number] = build;

            return new XElement("restQueuedBuild",
                new XAttribute("planKey", planKey),
                new XAttribute("buildNumber", number),
                new XAttribute("buildResultKey", planKey + "-" + number));
        }

        XElement GetResult(string buildResultKey)
        {
            if (!mBuilds.TryGetValue(buildResultKey, out Build build))
                return null;

            // A result here carries only its key, lifeCycleState and buildState. A real Bamboo
            // result holds many more elements, such as the build number and the plan name.
            return new XElement("result",
                new XAttribute("key", buildResultKey),
                new XElement("lifeCycleState", build.LifeCycleState),
                new XElement("buildState", build.BuildState ?? "Unknown"));
        }

        class Build
        {
            internal string PlanKey;
            internal string LifeCycleState;
            internal string BuildState;
            internal Dictionary<string, string> Variables = new Dictionary<string, string>();
        }

        const string VARIABLE_PREFIX = "bamboo.variable.";

        readonly string mExpectedAuthorization;
        readonly Dictionary<string, Func<Dictionary<string, string>, bool>> mPlans =
            new Dictionary<string, Func<Dictionary<string, string>, bool>>();
        readonly Dictionary<string, int> mLastBuildNumbers = new Dictionary<string, int>();
        readonly Dictionary<string, Build> mBuilds = new Dictionary<string, Build>();
    }
}
