/*
 * Lists one page of the pseudo-directories under a prefix in a Tencent COS bucket. ListAsync
 * builds a query with '/' as the delimiter, so the service groups deeper keys into CommonPrefixes.
 * It signs the request through TencentListObjects and streams the XML reply into ParseReponse.
 * ParseReponse collects NextMarker and hands each non-empty CommonPrefixes element to
 * ReadDirectoryName.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Collections.Generic;

namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentListDirectories
    {
        /// <summary>
        /// One page of results. NextMarker stays null when the reply has no NextMarker element, and
        /// CommonPrefixes is an empty list, never null, when nothing matched.
        /// </summary>
        internal struct Result
        {
            internal readonly string NextMarker;
            internal readonly List<string> CommonPrefixes;

            internal Result(
                string nextMarker,
                List<string> commonPrefixes)
            {
                NextMarker = nextMarker;
                CommonPrefixes = commonPrefixes;
            }
        }

        internal static async Task<Result>ListAsync(
            string prefix,
            string marker,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient)
        {
            // ParseQueryString on an empty string gives a collection whose ToString URL-encodes
            // keys and values. The same collection goes to the signer, so the signed parameters
            // match those in the URL.
            System.Collections.Specialized.NameValueCollection queryFields =
                System.Web.HttpUtility.ParseQueryString(string.Empty);

            queryFields.Add("prefix", prefix);
            queryFields.Add("delimiter", "/");

            // A null or empty marker requests the first page; otherwise the listing resumes after
            // the marker returned by a previous page.
            if (!string.IsNullOrEmpty(marker))
                queryFields.Add("marker", marker);

            Uri requestUri = new Uri(
                tencentClient.HttpClient.BaseAddress,
                "?" + queryFields.ToString());

            using (HttpResponseMessage response = await SendRequestWithRetries.SendAsync(
                (cancelToken) => TencentListObjects.SendListObjectsRequestAsync(
                    requestUri,
                    queryFields,
                    signKey,
                    signKeyTime,
                    tencentClient,
                    cancelToken),
                CancellationToken.None))
            {
                response.EnsureSuccessStatusCode();

                using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                    return ParseReponse(responseStream);
            }
        }

        static Result ParseReponse(Stream responseStream)
        {
            using (XmlReader xmlReader = XmlReader.Create(responseStream))
            {
                string nextMarker = null;
                List<string> commonPrefixes = new List<string>();
                // ReadElementContentAsString leaves the reader on the node after the element. The
                // advanced flag makes the next pass examine that node instead of calling Read,
                // which would skip it.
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

                    if (!xmlReader.Name.Equals(
                        "CommonPrefixes",
                        StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A self-closing <CommonPrefixes/> has no children, so ReadDirectoryName would
                    // read on into the nodes that follow it.
                    if (xmlReader.IsEmptyElement)
                        continue;

                    ReadDirectoryName(
                        xmlReader, commonPrefixes);
                }

                return new Result(
                    nextMarker,
                    commonPrefixes);
            }
        }

        /// <summary>
        /// Reads the children of one CommonPrefixes element, adding the text of each Prefix and
        /// skipping any other child. It returns on the first end tag, which is the parent's,
        /// because Prefix reads and Skip consume their own end tags.
        /// </summary>
        static void ReadDirectoryName(
            XmlReader xmlReader,
            List<string> commonPrefixes)
        {
            bool advanced = false;
            while (advanced || xmlReader.Read())
            {
                advanced = false;
                if (xmlReader.NodeType == XmlNodeType.EndElement)
                    return;

                if (xmlReader.NodeType != XmlNodeType.Element)
                    continue;

                if (xmlReader.Name.Equals(
                    "Prefix",
                    StringComparison.OrdinalIgnoreCase))
                {
                    commonPrefixes.Add(xmlReader.ReadElementContentAsString());
                    advanced = true;
                    continue;
                }

                xmlReader.Skip();
                advanced = true;
            }
        }
    }
}
