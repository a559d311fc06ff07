// Stand-in for a Polarion server's REST API, the part that lists work items:
// GET /polarion/rest/v1/projects/<project>/workitems with a Bearer token, answered in the
// JSON:API shape the Polarion data classes read (data[].attributes, relationships.assignee).
using System.Collections.Generic;
using System.Net;

using Newtonsoft.Json.Linq;

namespace IssueTrackerServers
{
    public class PolarionStandIn : StandInHttpServer
    {
        public PolarionStandIn(string project, string token)
        {
            mProject = project;
            mToken = token;
        }

        public string WorkItemsPath
        {
            get { return "/polarion/rest/v1/projects/" + mProject + "/workitems"; }
        }

        public void AddWorkItem(TrackerTask workItem)
        {
            lock (mWorkItems)
                mWorkItems.Add(workItem);
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != "Bearer " + mToken)
            {
                Reply(response, 401, "application/json", "{\"errors\":[{\"status\":\"401\"}]}");
                return;
            }

            // Only the path is checked, so any HTTP method and any query string get the whole list
            // in one reply with no paging, unlike Polarion, which pages its work item lists.
            if (request.Url.AbsolutePath != WorkItemsPath)
            {
                Reply(response, 404, "application/json", "{\"errors\":[{\"status\":\"404\"}]}");
                return;
            }

            JArray data = new JArray();

            lock (mWorkItems)
            {
                foreach (TrackerTask item in mWorkItems)
                    data.Add(ToJson(item));
            }

            Reply(response, 200, "application/json",
                new JObject(new JProperty("data", data)).ToString());
        }

        JObject ToJson(TrackerTask item)
        {
            JArray assignees = new JArray();
            if (item.Owner != null)
            {
                foreach (string owner in item.Owner.Split(','))
                    assignees.Add(new JObject(new JProperty("id", owner)));
            }

            return new JObject(
                new JProperty("type", "workitems"),
                new JProperty("id", mProject + "/" + item.Id),
                new JProperty("attributes", new JObject(
                    new JProperty("id", item.Id),
                    new JProperty("title", item.Title),
                    new JProperty("description", new JObject(
                        new JProperty("type", "text/plain"),
                        new JProperty("value", item.Description))),
                    new JProperty("status", item.Status))),
                new JProperty("relationships", new JObject(
                    new JProperty("assignee", new JObject(
                        new JProperty("data", assignees))))));
        }

        readonly string mProject;
        readonly string mToken;
        readonly List<TrackerTask> mWorkItems = new List<TrackerTask>();
    }
}
