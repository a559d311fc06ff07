/*
 * Talks to Jenkins over its JSON REST API using one base URI, one Basic credential and an
 * HttpClient the caller supplies and disposes of. A build is followed in three steps:
 * QueueBuildAsync returns a queue item id, QueryBuildUrlForQueuedItem is polled with that id until
 * a build URL appears, and GetStatusAsync is then polled with the URL until the build ends. Every
 * request is built by CreateRequest, and apart from the queue lookup's 404, any error reply is
 * turned into an exception by EnsureSuccess.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace JenkinsPlug
{
    /// <summary>
    /// Queues parameterized builds of a Jenkins job and follows them: the queued item first, then
    /// the build it turns into. The object spec and the comment travel as build parameters.
    /// </summary>
    internal class JenkinsBuild
    {
        /// <summary>
        /// This is what the queue lookup returns. Url is only meaningful when Result is Found.
        /// </summary>
        internal class BuildUrlQueryResult
        {
            internal enum QueryResult
            {
                Found,
                NotFound
            }

            internal QueryResult Result;
            internal string Url;
        }

        /// <summary>
        /// IsSuccessful is only set when IsFinished is also true.
        /// </summary>
        internal class QueryStatusResult
        {
            internal bool IsFinished;
            internal bool IsSuccessful;
        }

        internal JenkinsBuild(string url, string user, string password, HttpClient httpClient)
        {
            mBaseUri = new Uri(url.TrimEnd('/') + "/");
            // The Basic credential is base64 of "user:password", computed once and reused on every
            // request.
            mAuthToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            mHttpClient = httpClient;
        }

        /// <summary>
        /// Returns the id of the queued item Jenkins names in the reply's Location header.
        /// </summary>
        internal async Task<string> QueueBuildAsync(
            string jobName,
            string objectSpec,
            string comment,
            Dictionary<string, string> properties)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            // The two fixed parameters go first, and null values are sent as empty strings. The
            // caller's properties are appended after them, not merged.
            parameters.Add(new KeyValuePair<string, string>(OBJECT_SPEC_PARAMETER, objectSpec ?? string.Empty));
            parameters.Add(new KeyValuePair<string, string>(COMMENT_PARAMETER, comment ?? string.Empty));

            if (properties != null)
                parameters.AddRange(properties);

            using (HttpRequestMessage request = CreateRequest(
                HttpMethod.Post, new Uri(mBaseUri, GetJobPath(jobName) + "buildWithParameters")))
            {
                request.Content = new FormUrlEncodedContent(parameters);

                using (HttpResponseMessage response = await mHttpClient.SendAsync(request))
                {
                    await EnsureSuccess(response);

                    Uri location = response.Headers.Location;
                    if (location == null)
                        throw new Exception(string.Format(
                            "Jenkins did not give the queued item of the job '{0}'.", jobName));

                    // A Location such as ".../queue/item/17/" is trimmed and split, and its last
                    // segment, "17", is the id returned.
                    string[] segments = location.ToString().TrimEnd('/').Split('/');
                    return segments[segments.Length - 1];
                }
            }
        }

        /// <summary>
        /// An item Jenkins doesn't know is NotFound; a known item with no build yet is Found with
        /// an empty URL.
        /// </summary>
        internal async Task<BuildUrlQueryResult> QueryBuildUrlForQueuedItem(
            string jobName, string queuedItemId)
        {
            BuildUrlQueryResult result = new BuildUrlQueryResult();

            using (HttpRequestMessage request = CreateRequest(HttpMethod.Get, new Uri(
                mBaseUri, string.Format("queue/item/{0}/api/json", Uri.EscapeDataString(queuedItemId)))))
            using (HttpResponseMessage response = await mHttpClient.SendAsync(request))
            {
                // A 404 is checked before EnsureSuccess, so an unknown item is reported as
                // NotFound instead of throwing.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    result.Result = BuildUrlQueryResult.QueryResult.NotFound;
                    return result;
                }

                await EnsureSuccess(response);

                JObject item = JObject.Parse(await response.Content.ReadAsStringAsync());

                result.Result = BuildUrlQueryResult.QueryResult.Found;
                // When the reply has no executable object yet, the build has not started and Url
                // stays null.
                result.Url = (string)item["executable"]?["url"];
                return result;
            }
        }

        internal async Task<QueryStatusResult> GetStatusAsync(string buildUrl)
        {
            // buildUrl must be absolute, because it is not resolved against mBaseUri. Its trailing
            // slash is removed before "/api/json" is added.
            using (HttpRequestMessage request = CreateRequest(
                HttpMethod.Get, new Uri(buildUrl.TrimEnd('/') + "/api/json")))
            using (HttpResponseMessage response = await mHttpClient.SendAsync(request))
            {
                await EnsureSuccess(response);

                JObject build = JObject.Parse(await response.Content.ReadAsStringAsync());

                QueryStatusResult result = new QueryStatusResult();
                // Finished means not building and having a non-null result; a missing "building"
                // counts as not building. For example, building false with result "FAILURE" is
                // finished but not successful.
                result.IsFinished = !((bool?)build["building"] ?? false) &&
                    build["result"] != null && build["result"].Type != JTokenType.Null;
                // The comparison is ordinal and exact, so any other result, such as UNSTABLE or
                // ABORTED, counts as unsuccessful.
                result.IsSuccessful = result.IsFinished &&
                    string.Equals((string)build["result"], "SUCCESS", StringComparison.Ordinal);
                return result;
            }
        }

        HttpRequestMessage CreateRequest(HttpMethod method, Uri uri)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, uri);
            // The header is set per request, so the shared HttpClient's default headers are left
            // untouched.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", mAuthToken);
            return request;
        }

        /// <summary>
        /// A job in folders is named "folder/job" and goes as "job/folder/job/job/".
        /// </summary>
        static string GetJobPath(string jobName)
        {
            // For example, "team/app" becomes "job/team/job/app/". Empty segments are skipped, so
            // "/team//app/" gives the same path, and each segment is escaped on its own.
            StringBuilder path = new StringBuilder();
            foreach (string part in jobName.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                path.Append("job/").Append(Uri.EscapeDataString(part)).Append('/');
            return path.ToString();
        }

        static async Task EnsureSuccess(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            // The message carries the numeric status, the request URI and the reply body, read
            // before throwing.
            throw new Exception(string.Format(
                "Jenkins answered {0} to {1}: {2}",
                (int)response.StatusCode,
                response.RequestMessage?.RequestUri,
                await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// These are the build parameter names under which the job receives the object spec and the
        /// comment.
        /// </summary>
        const string OBJECT_SPEC_PARAMETER = "PLASTICSCM_OBJECTSPEC";
        const string COMMENT_PARAMETER = "PLASTICSCM_COMMENT";

        readonly Uri mBaseUri;
        readonly string mAuthToken;
        readonly HttpClient mHttpClient;
    }
}
