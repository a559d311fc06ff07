/*
 * Sends HTTP requests to the tracker API with WebClient and wraps the outcome in an
 * AxosoftAPIResponse. GET calls pass parameters as the query string. POST, PUT and DELETE also
 * pass them that way and add a JSON body encoded as UTF-8. A WebException becomes a failed
 * response carrying the server's error body when there is one, while any other exception
 * propagates to the caller. A URL that fails to parse is retried as https.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace Codice.Axosoft.AxosoftAPI
{
    /// <summary>
    /// Keeps no state: each request creates and disposes its own WebClient.
    /// </summary>
    static class APIRequest
    {
        internal static AxosoftAPIResponse MakeGetRequest(string url, NameValueCollection parameters)
        {
            return MakeRequest(url, parameters, HttpVerb.GET, null);
        }

        internal static AxosoftAPIResponse MakePostRequest(
            string url,
            NameValueCollection parameters,
            string data)
        {
            return MakeRequest(url, parameters, HttpVerb.POST, data);
        }

        /// <summary>
        /// On success ResponseData holds the decoded body and ErrorMsg stays null; on failure
        /// ResponseData stays null. WebClient raises a rejected status code such as 401 or 404 as a
        /// WebException that carries a response, so that reply's body becomes ErrorMsg.
        /// </summary>
        private static AxosoftAPIResponse MakeRequest(
            string url,
            NameValueCollection parameters,
            HttpVerb httpVerb,
            string data)
        {
            AxosoftAPIResponse response = new AxosoftAPIResponse();

            try
            {
                string responseData = httpVerb == HttpVerb.GET ?
                    DoGetRequest(url, parameters) :
                    DoPostPutDeleteRequest(url, parameters, httpVerb, data);

                response.ResponseData = responseData;
                response.Success = true;

                return response;
            }
            catch(WebException ex)
            {
                response.Success = false;

                // A null Response means no HTTP reply arrived at all, for example when the
                // connection could not be made.
                if (ex.Response == null)
                {
                    response.ErrorMsg = "Received an empty response.";
                    return response;
                }

                using (Stream stream = ex.Response.GetResponseStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    response.ErrorMsg = reader.ReadToEnd();
                }

                return response;
            }
        }

        private static string DoGetRequest(string url, NameValueCollection parameters)
        {
            Uri uri = GetUri(url);

            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;

                // Add all the parameters to the query string
                if(parameters == null)
                    return client.DownloadString(uri);

                // WebClient appends the collection to the URI as an encoded query string.
                client.QueryString = parameters;

                return client.DownloadString(uri);
            }
        }

        private static string DoPostPutDeleteRequest(
            string url,
            NameValueCollection urlParameters,
            HttpVerb verb,
            string data)
        {
            Uri uri = GetUri(url);

            using (WebClient client = new WebClient())
            {
                // The access token travels in the query string even for writes; the body carries
                // only the JSON payload.
                if (urlParameters != null)
                    client.QueryString = urlParameters;

                // Add the content-type header
                client.Headers.Add("Content-Type", "application/json");

                // If not data was sent to the method we send an empty one.
                byte[] dataBytes = string.IsNullOrEmpty(data)
                    ? new byte[0] : Encoding.UTF8.GetBytes(data);

                // Make the request and registered the response
                byte[] responsebytes = client.UploadData(
                    uri, verb.ToString(), dataBytes);

                // The request goes out as UTF-8, and the reply is decoded as UTF-8
                // as well.
                return Encoding.UTF8.GetString(responsebytes);
            }
        }

        /// <summary>
        /// new Uri throws for a string that is not an absolute URI, and the fallback then passes
        /// the whole string as the host part of an https UriBuilder.
        /// </summary>
        static Uri GetUri(string url)
        {
            try
            {
                return new Uri(url);
            }
            catch
            {
                // Missing scheme?
                return new UriBuilder("https", url).Uri;
            }
        }
    }
}
