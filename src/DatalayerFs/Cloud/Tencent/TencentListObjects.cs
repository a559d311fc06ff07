/*
 * Lists one page of object keys and sizes under a prefix in a Tencent COS bucket. ListAsync builds
 * the prefix and optional marker query and sends it through SendRequestWithRetries. The signed GET
 * comes from SendListObjectsRequestAsync, which TencentListDirectories also uses. ParseReponse
 * scans the XML reply for NextMarker and each Contents element, and ParseContent reads Key and
 * Size from one Contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentListObjects
    {
        /// <summary>
        /// One page of results. NextMarker is null when the reply carries none, and Contents is an
        /// empty list when no object matched.
        /// </summary>
        internal struct Result
        {
            /// <summary>
            /// One listed object. Size stays -1 and Key stays null when the element lacks them.
            /// </summary>
            internal struct Content
            {
                internal readonly string Key;
                internal readonly long Size;

                internal Content(
                    string key,
                    long size)
                {
                    Key = key;
                    Size = size;
                }
            }

            internal readonly string NextMarker;
            internal readonly List<Content> Contents;

            internal Result(
                string nextMarker,
                List<Content> contents)
            {
                NextMarker = nextMarker;
                Contents = contents;
            }
        }

        internal static async Task<Result>ListAsync(
            string prefix,
            string marker,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            CancellationToken cancellationToken)
        {
            System.Collections.Specialized.NameValueCollection queryFields =
                System.Web.HttpUtility.ParseQueryString(string.Empty);

            // No delimiter is set, so keys at deeper levels under the prefix are listed as well
            // instead of being grouped.
            queryFields.Add("prefix", prefix);
            if (!string.IsNullOrEmpty(marker))
                queryFields.Add("marker", marker);

            Uri requestUri = new Uri(
                tencentClient.HttpClient.BaseAddress,
                "?" + queryFields.ToString());

            // The cancellation token reaches the retry helper, each send, and the stream read
            // below.
            using (HttpResponseMessage response = await SendRequestWithRetries.SendAsync(
                (cancelToken) => SendListObjectsRequestAsync(
                    requestUri,
                    queryFields,
                    signKey,
                    signKeyTime,
                    tencentClient,
                    cancelToken),
                cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                using (Stream responseStream = await response.Content.ReadAsStreamAsync(
                    cancellationToken))
                    return ParseReponse(responseStream);
            }
        }

        /// <summary>
        /// Builds and sends one signed GET. queryFields must hold the same fields as the query in
        /// requestUri, because the signature is computed over queryFields and not over the URL
        /// text.
        /// </summary>
        internal static async Task<HttpResponseMessage> SendListObjectsRequestAsync(
            Uri requestUri,
            System.Collections.Specialized.NameValueCollection queryFields,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            CancellationToken cancellationToken)
        {
            using (var httpRequestMessage = new HttpRequestMessage(
                HttpMethod.Get,
                requestUri))
            {
                // Null request headers mean only the client's default headers and the host are
                // signed, and -1 leaves content-length unsigned.
                httpRequestMessage.Headers.TryAddWithoutValidation(
                    "Authorization",
                    TencentSignature.GetAuthorization(
                        httpRequestMessage.Method,
                        requestUri,
                        null,
                        tencentClient.HttpClient.DefaultRequestHeaders,
                        queryFields,
                        -1,
                        tencentClient.SecretId,
                        signKey,
                        signKeyTime));

                return await tencentClient.HttpClient.SendAsync(
                    httpRequestMessage, cancellationToken);
            }
        }

        static Result ParseReponse(Stream responseStream)
        {
            using (XmlReader xmlReader = XmlReader.Create(responseStream))
            {
                string nextMarker = null;
                List<Result.Content> contents = new List<Result.Content>();
                // The advanced flag records that ReadElementContentAsString already moved the
                // reader to the next node. The loop must not call Read again, or that node (for
                // example, a Contents right after NextMarker) would be skipped.
                bool advanced = false;

                while (advanced || xmlReader.Read())
                {
                    advanced = false;
                    if (xmlReader.NodeType != XmlNodeType.Element)
                        continue;

                    if(xmlReader.Name.Equals(
                        "NextMarker",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        nextMarker = xmlReader.ReadElementContentAsString();
                        advanced = true;
                        continue;
                    }

                    if(!xmlReader.Name.Equals(
                            "Contents",
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A self-closing <Contents/> has no end tag, so ParseContent would read on
                    // into the elements that follow it.
                    if (xmlReader.IsEmptyElement)
                        continue;

                    contents.Add(ParseContent(xmlReader));
                }

                return new Result(
                    nextMarker,
                    contents);
            }
        }

        /// <summary>
        /// Starts on a Contents start tag and returns on its matching end tag, passing over end
        /// tags of other children. If the stream ends first, it returns whatever Key and Size were
        /// read.
        /// </summary>
        static Result.Content ParseContent(XmlReader xmlReader)
        {
            string key = null;
            long size = -1;
            bool advanced = false;

            while (advanced || xmlReader.Read())
            {
                advanced = false;
                if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    if(xmlReader.Name.Equals(
                           "Contents",
                           StringComparison.OrdinalIgnoreCase))
                        return new Result.Content(key, size);

                    continue;
                }

                if (xmlReader.NodeType != XmlNodeType.Element)
                    continue;

                if(xmlReader.Name.Equals(
                        "Key",
                        StringComparison.OrdinalIgnoreCase))
                {
                    key = xmlReader.ReadElementContentAsString();
                    advanced = true;
                    continue;
                }

                if(xmlReader.Name.Equals(
                    "Size",
                    StringComparison.OrdinalIgnoreCase))
                {
                    // ReadElementContentAsLong throws if the Size text is not a valid integer, and
                    // the exception fails the whole listing.
                    size = xmlReader.ReadElementContentAsLong();
                    advanced = true;
                    continue;
                }

                // Other children are skipped whole, and Skip leaves the reader on the next node,
                // which is why advanced is set.
                xmlReader.Skip();
                advanced = true;
            }

            return new Result.Content(key, size);
        }
    }
}
