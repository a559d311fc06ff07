// Stand-in for Polarion's SOAP web services (SOAP 1.1 under <url>/ws/services/), the calls the
// polarion plug makes: SessionWebService logIn (the session id comes back in the sessionID
// header, and every later call carries it) and TrackerWebService getWorkItemById (a work item's
// id, title and status). Work items are kept in memory; a wrong login or session gets a fault.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml.Linq;

using IssueTrackerServers;

namespace PolarionWebServices
{
    public class PolarionWebServicesStandIn : StandInHttpServer
    {
        public PolarionWebServicesStandIn(string user, string password)
        {
            mUser = user;
            mPassword = password;
        }

        public void AddWorkItem(string project, string id, string title, string status)
        {
            lock (mWorkItems)
                mWorkItems[project + "/" + id] = new[] { title, status };
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            XElement envelope = XDocument.Parse(ReadBody(request)).Root;
            XElement call = envelope.Element(SOAP + "Body").Elements().First();
            string service = request.Url.AbsolutePath.TrimEnd('/').Split('/').Last();

            if (service == "SessionWebService" && call.Name == SESSION_IMPL + "logIn")
            {
                if ((string)call.Element(SESSION_IMPL + "userName") != mUser ||
                    (string)call.Element(SESSION_IMPL + "password") != mPassword)
                {
                    Fault(response, "Authentication failed");
                    return;
                }

                string session = Guid.NewGuid().ToString("N");
                lock (mSessions)
                    mSessions.Add(session);
                Answer(response, new XElement(SESSION_IMPL + "logInResponse"),
                    new XElement(SESSION + "sessionID", session));
                return;
            }

            XElement header = envelope.Element(SOAP + "Header");
            lock (mSessions)
            {
                // Sessions here are kept until the server stops and never time out, whereas
                // Polarion drops a session after a period without use, so a stored session id
                // keeps working here indefinitely.
                if (!mSessions.Contains((string)header?.Element(SESSION + "sessionID")))
                {
                    Fault(response, "Not authorized: no valid session");
                    return;
                }
            }

            if (service == "TrackerWebService" && call.Name == TRACKER_IMPL + "getWorkItemById")
            {
                Answer(response, new XElement(TRACKER_IMPL + "getWorkItemByIdResponse", WorkItem(
                    (string)call.Element(TRACKER_IMPL + "projectId"), (string)call.Element(TRACKER_IMPL + "workitemId"))), null);
                return;
            }

            Fault(response, "Unknown operation " + call.Name.LocalName);
        }

        // A work item that does not exist comes back unresolvable, with no uri.
        XElement WorkItem(string project, string id)
        {
            XElement result = new XElement(TRACKER_IMPL + "getWorkItemByIdReturn");
            string[] workItem;

            lock (mWorkItems)
            {
                if (!mWorkItems.TryGetValue(project + "/" + id, out workItem))
                {
                    result.Add(new XAttribute("unresolvable", "true"));
                    return result;
                }
            }

            // Only id, title and status are filled here, with the project placed in the uri under
            // the default repository; Polarion's getWorkItemById also answers the item's other
            // fields, such as its type and author.
            result.Add(new XAttribute("uri", "subterra:data-service:objects:/default/" + project + "${WorkItem}" + id),
                new XAttribute("unresolvable", "false"),
                new XElement(TRACKER_TYPES + "id", id),
                new XElement(TRACKER_TYPES + "title", workItem[0]),
                new XElement(TRACKER_TYPES + "status", new XElement(TRACKER_TYPES + "id", workItem[1])));
            return result;
        }

        static void Answer(HttpListenerResponse response, XElement body, XElement header)
        {
            XElement result = new XElement(SOAP + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SOAP.NamespaceName));
            if (header != null)
                result.Add(new XElement(SOAP + "Header", header));
            result.Add(new XElement(SOAP + "Body", body));
            Reply(response, 200, "text/xml; charset=utf-8", result.ToString(SaveOptions.DisableFormatting));
        }

        static void Fault(HttpListenerResponse response, string message)
        {
            Reply(response, 500, "text/xml; charset=utf-8", new XElement(SOAP + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soapenv", SOAP.NamespaceName),
                new XElement(SOAP + "Body", new XElement(SOAP + "Fault",
                    new XElement("faultcode", "soapenv:Server"),
                    new XElement("faultstring", message)))).ToString(SaveOptions.DisableFormatting));
        }

        readonly string mUser;
        readonly string mPassword;
        readonly HashSet<string> mSessions = new HashSet<string>();
        readonly Dictionary<string, string[]> mWorkItems = new Dictionary<string, string[]>();

        static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace SESSION = "http://ws.polarion.com/session";
        static readonly XNamespace SESSION_IMPL = "http://ws.polarion.com/SessionWebService-impl";
        static readonly XNamespace TRACKER_IMPL = "http://ws.polarion.com/TrackerWebService-impl";
        static readonly XNamespace TRACKER_TYPES = "http://ws.polarion.com/TrackerWebService-types";
    }
}
