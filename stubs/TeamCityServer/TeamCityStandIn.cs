// Stand-in for a TeamCity server's REST API, the calls the TeamCity plug makes with Basic
// authentication: POST app/rest/buildQueue (a <build> with its buildType id and properties; the
// answer gives the queued build's id) and GET app/rest/builds/id:<id> (its state and status).
// Build configurations and builds are kept in memory; a queued build runs the configuration over
// its properties when RunQueuedBuilds is called.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Xml.Linq;

using IssueTrackerServers;

namespace TeamCityServer
{
    public class TeamCityStandIn : StandInHttpServer
    {
        public TeamCityStandIn(string user, string password)
        {
            mExpectedAuthorization = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(user + ":" + password));
        }

        // The build configuration gets the build's properties and tells whether it succeeded.
        public void AddBuildType(string id, Func<Dictionary<string, string>, bool> buildType)
        {
            lock (mBuilds)
                mBuildTypes[id] = buildType;
        }

        public void RunQueuedBuilds()
        {
            lock (mBuilds)
            {
                foreach (Build build in mBuilds)
                {
                    if (build.State != "queued")
                        continue;

                    // A queued build goes straight to finished with SUCCESS or FAILURE, and no
                    // running state is ever reported in between, unlike the real server.
                    build.Status = mBuildTypes[build.BuildType](build.Properties) ? "SUCCESS" : "FAILURE";
                    build.State = "finished";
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
            XElement answer = null;

            lock (mBuilds)
            {
                if (request.HttpMethod == "POST" && path == "/app/rest/buildQueue")
                    answer = Queue(XElement.Parse(ReadBody(request)));
                else if (request.HttpMethod == "GET" && path.StartsWith(BUILD_PATH) &&
                         int.TryParse(path.Substring(BUILD_PATH.Length), out int id) &&
                         id >= 1 && id <= mBuilds.Count)
                    answer = ToXml(id, mBuilds[id - 1]);
            }

            if (answer == null)
            {
                Reply(response, 404, "text/plain", "Not found");
                return;
            }

            Reply(response, 200, "application/xml", answer.ToString());
        }

        XElement Queue(XElement request)
        {
            string buildType = (string)request.Element("buildType")?.Attribute("id");

            if (buildType == null || !mBuildTypes.ContainsKey(buildType))
                return null;

            Build build = new Build { BuildType = buildType, State = "queued" };

            foreach (XElement property in request.Element("properties")?.Elements("property")
                ?? new XElement[0])
                build.Properties[(string)property.Attribute("name")] = (string)property.Attribute("value");

            mBuilds.Add(build);
            return ToXml(mBuilds.Count, build);
        }

        /// <summary>
        /// The build element carries only id, buildTypeId, state and, once finished, status; the
        /// real server's answer also has other attributes, such as href and webUrl.
        /// </summary>
        static XElement ToXml(int id, Build build)
        {
            XElement result = new XElement("build",
                new XAttribute("id", id),
                new XAttribute("buildTypeId", build.BuildType),
                new XAttribute("state", build.State));

            if (build.Status != null)
                result.Add(new XAttribute("status", build.Status));

            return result;
        }

        class Build
        {
            internal string BuildType;
            internal string State;
            internal string Status;
            internal Dictionary<string, string> Properties = new Dictionary<string, string>();
        }

        const string BUILD_PATH = "/app/rest/builds/id:";

        readonly string mExpectedAuthorization;
        readonly Dictionary<string, Func<Dictionary<string, string>, bool>> mBuildTypes =
            new Dictionary<string, Func<Dictionary<string, string>, bool>>();
        readonly List<Build> mBuilds = new List<Build>();
    }
}
