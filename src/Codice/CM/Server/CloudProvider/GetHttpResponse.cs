/*
 * Sends a prepared HttpWebRequest and deserializes its JSON body into T. An error HTTP status
 * raises a WebException that carries the response, and that body is read the same way, so callers
 * receive an object holding the service's error fields instead of an exception. Only failures with
 * no response at all are rethrown.
 */
using System.IO;
using System.Net;

using Newtonsoft.Json;

using Codice.CM.Server.CloudProvider;

namespace Codice.CM.Server.CloudProvider
{
    internal static class GetHttpResponse
    {
        internal static T Get<T>(HttpWebRequest request)
        {
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    return ReadResponse<T>(response);
                }
            }
            catch (WebException ex)
            {
                // Bare throw keeps the original stack trace.
                if (ex.Response == null)
                    throw;

                using (WebResponse response = ex.Response)
                {
                    return ReadResponse<T>(response);
                }
            }
        }

        static T ReadResponse<T>(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                var output = reader.ReadToEnd();

                // An empty body yields default(T), which is null for the classes used here, so
                // callers get null rather than an object.
                if (string.IsNullOrEmpty(output))
                    return default(T);

                return JsonConvert.DeserializeObject<T>(output);
            }
        }
    }
}
