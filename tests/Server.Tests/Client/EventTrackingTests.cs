using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

using CodiceApp.EventTracking;
using CodiceApp.EventTracking.Plastic;
using EventTrackingEndpoint;
using Xunit;

namespace Server.Tests.Client
{
    public class EventTrackingTests
    {
        [Fact]
        public void StoredEventsAreSentToTheEndpointAndTheFileIsEmptied()
        {
            string storage = Path.Combine(Path.GetTempPath(), "events-" + Guid.NewGuid());
            Directory.CreateDirectory(storage);

            try
            {
                using (EventsEndpointStandIn endpoint = new EventsEndpointStandIn())
                {
                    // The event model takes its application from this static setting, as the check
                    // on the received event's application shows.
                    BuildEventModel.CurrentApplication = Application.CmSrv;
                    StoreEvent.SetEventStoragePath(storage);
                    StoreEvent.Sync(BuildEventModel.FromEventData(
                        (short)EventName.PlasticPing, (short)EventType.Exception, "server=test"));

                    EventSender.SendEventsWithRetries(new PutEvents(endpoint.BaseUrl), storage);

                    List<EventModel> received = endpoint.GetReceivedEvents();
                    Assert.Single(received);
                    Assert.Equal((short)EventName.PlasticPing, received[0].EventName);
                    Assert.Equal((short)Application.CmSrv, received[0].Application);
                    Assert.Equal("server=test", received[0].ExtraInfo);

                    // After a successful send the events file is truncated, not deleted, so its
                    // length is checked; FileInfo.Length would throw on a missing file.
                    Assert.Equal(0, new FileInfo(EventStorage.GetEventsFilePath(storage)).Length);
                }
            }
            finally
            {
                Directory.Delete(storage, true);
            }
        }

        /// <summary>
        /// Sends the events file as the server's RestApi does (PUT /api/event) and reads the
        /// error code of the answer.
        /// </summary>
        class PutEvents : EventSender.IRestApi
        {
            internal PutEvents(string baseUrl)
            {
                mBaseUrl = baseUrl;
            }

            bool EventSender.IRestApi.PutEvents(Stream eventsStream)
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = client.PutAsync(
                        mBaseUrl + "/api/event", new StreamContent(eventsStream)).Result;

                    RegisterEventsResponse answer = Newtonsoft.Json.JsonConvert.
                        DeserializeObject<RegisterEventsResponse>(
                            response.Content.ReadAsStringAsync().Result);

                    // A body that does not deserialize to an answer, or any error code but Ok,
                    // counts as a failed send.
                    return answer != null && answer.Error == RegisterEventsResponse.ErrorCode.Ok;
                }
            }

            readonly string mBaseUrl;
        }
    }
}
