// Stand-in for a Trac server's XML-RPC ticket API, the methods the Trac plug calls at
// <base>/login/rpc with Basic authentication: ticket.get (answers [id, created, changed,
// attributes]) and ticket.update. It keeps its tickets' attributes in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

using IssueTrackerServers;

namespace TracServer
{
    public class TracXmlRpcStandIn : StandInHttpServer
    {
        public const string RPC_PATH = "/login/rpc";

        public TracXmlRpcStandIn(string user, string password)
        {
            mExpectedAuthorization = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public void AddTicket(int id, Dictionary<string, string> attributes)
        {
            lock (mTickets)
                mTickets[id] = new Dictionary<string, string>(attributes);
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.Headers["Authorization"] != mExpectedAuthorization)
            {
                Reply(response, 401, "text/plain", "Unauthorized");
                return;
            }

            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != RPC_PATH)
            {
                Reply(response, 404, "text/plain", "Not found");
                return;
            }

            XElement call = XElement.Parse(ReadBody(request));
            string method = (string)call.Element("methodName");
            List<XElement> args = call.Descendants("param")
                .Select(p => p.Element("value").Elements().First()).ToList();

            Dictionary<string, string> ticket;
            int id = int.Parse(args[0].Value);

            lock (mTickets)
            {
                if (!mTickets.TryGetValue(id, out ticket))
                {
                    Reply(response, 200, "text/xml", Fault(404, "Ticket " + id + " does not exist."));
                    return;
                }

                if (method == "ticket.update")
                {
                    // Only the attribute struct in the third argument is applied; the comment in
                    // the second argument is dropped, where the real server records it in the
                    // ticket's change log.
                    foreach (XElement member in args[2].Elements("member"))
                        ticket[(string)member.Element("name")] = member.Element("value").Value;
                }
                else if (method != "ticket.get")
                {
                    Reply(response, 200, "text/xml", Fault(1, "No such method: " + method));
                    return;
                }

                Reply(response, 200, "text/xml", Answer(id, ticket));
            }
        }

        static string Answer(int id, Dictionary<string, string> ticket)
        {
            // Both the created and changed times are the same fixed value for every ticket; the
            // real server returns each ticket's own times.
            XElement date = new XElement("value", new XElement("dateTime.iso8601", "20260101T00:00:00"));

            XElement attributes = new XElement("struct", ticket.Select(pair =>
                new XElement("member",
                    new XElement("name", pair.Key),
                    new XElement("value", new XElement("string", pair.Value)))));

            return new XElement("methodResponse", new XElement("params", new XElement("param",
                new XElement("value", new XElement("array", new XElement("data",
                    new XElement("value", new XElement("int", id)),
                    date, new XElement(date),
                    new XElement("value", attributes))))))).ToString();
        }

        static string Fault(int code, string message)
        {
            return new XElement("methodResponse", new XElement("fault", new XElement("value",
                new XElement("struct",
                    new XElement("member", new XElement("name", "faultCode"),
                        new XElement("value", new XElement("int", code))),
                    new XElement("member", new XElement("name", "faultString"),
                        new XElement("value", new XElement("string", message))))))).ToString();
        }

        readonly string mExpectedAuthorization;
        readonly Dictionary<int, Dictionary<string, string>> mTickets =
            new Dictionary<int, Dictionary<string, string>>();
    }
}
