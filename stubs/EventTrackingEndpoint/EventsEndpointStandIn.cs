// Plain stand-in for the event-tracking endpoint that servers send their events to:
// PUT /api/event with the events file as body. It decodes and keeps the events, and answers
// the RegisterEventsResponse JSON the sender checks.
using System.Collections.Generic;
using System.IO;
using System.Net;

using CodiceApp.EventTracking;
using IssueTrackerServers;

namespace EventTrackingEndpoint
{
    public class EventsEndpointStandIn : StandInHttpServer
    {
        public List<EventModel> GetReceivedEvents()
        {
            lock (mEvents)
                return new List<EventModel>(mEvents);
        }

        protected override void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "PUT" || request.Url.AbsolutePath != "/api/event")
            {
                Reply(response, 404, "application/json", "{\"ErrorCodeValue\":1}");
                return;
            }

            MemoryStream body = new MemoryStream();
            request.InputStream.CopyTo(body);
            body.Position = 0;

            List<EventModel> events = EventModelSerialization.DeserializeAll(body);

            lock (mEvents)
                mEvents.AddRange(events);

            Reply(response, 200, "application/json", string.Format(
                "{{\"ErrorCodeValue\":0,\"RegisteredEvents\":{0}}}", events.Count));
        }

        readonly List<EventModel> mEvents = new List<EventModel>();
    }
}
