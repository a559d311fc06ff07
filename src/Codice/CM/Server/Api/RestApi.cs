/*
 * Sends HTTP requests to a server whose base URI is given at construction. PutEvents streams event
 * data with PUT to /api/event through SendStream, which adds an x-api-key header and deserializes
 * the JSON body into the response type; any failure is logged and reported as false. The nested
 * Internal class offers a JSON-in, JSON-out request path over HttpWebRequest. WebServiceException
 * turns a WebException into an exception whose message is the error body's error.message when that
 * can be read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Codice.LogWrapper;
using CodiceApp.EventTracking;
using static CodiceApp.EventTracking.EventSender;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Codice.CM.Server.Api
{
    public class RestApi : IRestApi
    {
        public RestApi(string serverUrl)
        {
            mBaseUri = new Uri(serverUrl);
        }

        /// <summary>
        /// Returns true only when a response was parsed and its error code is Ok. Exceptions are
        /// logged and turned into false rather than propagated.
        /// </summary>
        bool IRestApi.PutEvents(Stream eventsStream)
        {
            var endpoint = ApiUris.GetFullUri(mBaseUri, "/api/event");

            try
            {
                var response = SendStream<RegisterEventsResponse>(endpoint, HttpMethod.Put, eventsStream);

                // A body that deserializes to nothing, such as an empty one, gives null here.
                if (response == null)
                {
                    mLog.Debug("Could not send event. No response from server.");
                    return false;
                }

                if (response.Error != RegisterEventsResponse.ErrorCode.Ok)
                {
                    mLog.DebugFormat("Could not send event. Server returned error code {0} ({1}): {2}",
                        response.ErrorCodeValue, response.Error, response.Message);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                LogException(endpoint, e.Message, e.StackTrace);
                return false;
            }
        }

        static T SendStream<T>(Uri endpoint, HttpMethod httpMethod, Stream stream)
        {
            // A new HttpClient is created and disposed for each call.
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("x-api-key", SECURITY_TOKEN);

                StreamContent content = new StreamContent(stream);

                // Any method other than PUT is sent as POST. The async calls are waited on
                // synchronously, and the body is deserialized whatever the HTTP status code is.
                HttpResponseMessage message = httpMethod == HttpMethod.Put ?
                    client.PutAsync(endpoint, content).GetAwaiter().GetResult() :
                    client.PostAsync(endpoint, content).GetAwaiter().GetResult();

                return JsonConvert.DeserializeObject<T>(message.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        static void LogException(Uri endpoint, string message, string stackTrace)
        {
            mLog.ErrorFormat("There was an error while calling '{0}': {1}", endpoint, message);
            mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, stackTrace);
        }

        static class Internal
        {
            /// <summary>
            /// A WebException, which GetResponse raises for HTTP error statuses, is logged and
            /// replaced by an exception carrying the server's error message. Any other exception is
            /// logged and rethrown with its original stack.
            /// </summary>
            internal static TRes MakeApiRequest<TReq, TRes>(
                Uri endpoint,
                HttpMethod httpMethod,
                TReq body)
            {
                try
                {
                    HttpWebRequest request = CreateWebRequest(endpoint, httpMethod, body);

                    return GetResponse<TRes>(request);
                }
                catch (WebException wex)
                {
                    throw WebServiceException.AdaptException(endpoint, wex);
                }
                catch (Exception ex)
                {
                    LogException(endpoint, ex.Message, ex.StackTrace);
                    throw;
                }
            }

            static HttpWebRequest CreateWebRequest<TReq>(Uri endpoint, HttpMethod method, TReq body)
            {
                HttpWebRequest result = WebRequest.CreateHttp(endpoint);
                result.Method = method.Method;
                result.ContentType = "application/json";

                // The JSON body is written while the request is built, before GetResponse sends
                // it.
                WriteBody(result, body);

                return result;
            }

            static void WriteBody(WebRequest request, object body)
            {
                using (StreamWriter writer = new StreamWriter(request.GetRequestStream()))
                {
                    var serializedBody = JsonConvert.SerializeObject(body);
                    mLog.WarnFormat("{0}", request.RequestUri);

                    writer.Write(serializedBody);
                }
            }

            static TRes GetResponse<TRes>(WebRequest request)
            {
                using (WebResponse response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        return JsonConvert.DeserializeObject<TRes>(reader.ReadToEnd());
                    }
                }
            }
        }

        static class WebServiceException
        {
            internal static Exception AdaptException(
                Uri endpoint,
                WebException webException)
            {
                var descriptiveErrorMessage = WebServiceException.GetExceptionMessage(endpoint, webException);
                LogException(endpoint, descriptiveErrorMessage, webException.StackTrace);

                return new Exception(descriptiveErrorMessage);
            }

            /// <summary>
            /// Without an HTTP response, for example when the connection failed, or when the error
            /// body cannot be read, the WebException's own message is used.
            /// </summary>
            static string GetExceptionMessage(Uri endpoint, WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;

                if (response == null)
                    return ex.Message;

                try
                {
                    return ReadErrorMessageFromRespose(response);
                }
                catch (Exception e)
                {
                    mLog.ErrorFormat(
                        "There was an error reading the exception error message " +
                        "for request '{0}'. Error: {1} ", endpoint, e.Message);
                    return ex.Message;
                }
            }

            static string ReadErrorMessageFromRespose(HttpWebResponse response)
            {
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    JObject jsonResponse = JsonConvert.DeserializeObject<JObject>(reader.ReadToEnd());
                    // Expects a body like {"error":{"message":"Invalid key"}}, which gives
                    // "Invalid key". Any exception here, for instance from a body that is not
                    // JSON, is caught by GetExceptionMessage.
                    return jsonResponse["error"].Value<string>("message");
                }
            }
        }

        readonly Uri mBaseUri;

        private const string SECURITY_TOKEN = "YOUR_API_KEY";

        private static readonly ILog mLog = LogManager.GetLogger("RestApi");
    }
}
