// Stand-in for a Mantis server with the plastic.php page the Mantis extension calls:
// ?getbugs=<id> (that bug), ?pending=1[&user=<name>] (the bugs not closed, of that reporter)
// and ?opentask=<id>&user=<name> (marks it open and assigns it). Answers are the BugsGroup
// XML the extension reads. It keeps its bugs in memory.
using System;
using System.Collections.Generic;
using System.Net;
using System.Security;
using System.Text;

namespace IssueTrackerServers
{
    public class MantisStandIn : StandInHttpServer
    {
        public const string PLASTIC_PHP = "/plastic.php";

        public void AddBug(TrackerTask bug)
        {
            lock (mBugs)
                mBugs[bug.Id] = bug;
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Url.AbsolutePath != PLASTIC_PHP)
            {
                Reply(response, 404, "text/plain", "Not found");
                return;
            }

            List<TrackerTask> result = new List<TrackerTask>();

            lock (mBugs)
            {
                string id = request.QueryString["getbugs"];
                string openTask = request.QueryString["opentask"];
                string user = request.QueryString["user"];

                if (id != null)
                {
                    TrackerTask bug;
                    if (mBugs.TryGetValue(id, out bug))
                        result.Add(bug);
                }
                else if (openTask != null)
                {
                    TrackerTask bug;
                    if (mBugs.TryGetValue(openTask, out bug))
                    {
                        bug.Status = "open";
                        bug.Owner = user;
                    }
                }
                else if (request.QueryString["pending"] == "1")
                {
                    foreach (TrackerTask bug in mBugs.Values)
                    {
                        if (bug.Status == "closed")
                            continue;

                        if (user != null && bug.Owner != user)
                            continue;

                        result.Add(bug);
                    }
                }
            }

            Reply(response, 200, "text/xml", ToXml(result));
        }

        static string ToXml(List<TrackerTask> bugs)
        {
            StringBuilder xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?><BugsGroup><Bugs>");

            foreach (TrackerTask bug in bugs)
            {
                xml.Append("<Bug>");
                Append(xml, "Id", bug.Id);
                Append(xml, "Title", bug.Title);
                Append(xml, "Description", bug.Description);
                Append(xml, "Status", bug.Status);
                Append(xml, "Reporter", bug.Owner);
                xml.Append("</Bug>");
            }

            xml.Append("</Bugs></BugsGroup>");
            return xml.ToString();
        }

        static void Append(StringBuilder xml, string element, string value)
        {
            if (value == null)
                return;

            xml.AppendFormat("<{0}>{1}</{0}>", element, SecurityElement.Escape(value));
        }

        readonly Dictionary<string, TrackerTask> mBugs = new Dictionary<string, TrackerTask>();
    }
}
