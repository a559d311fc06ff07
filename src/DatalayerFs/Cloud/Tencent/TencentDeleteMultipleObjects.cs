/*
 * Deletes a batch of objects from a Tencent COS bucket with one multi-object delete POST and
 * returns the per-key failures the service reports. DeleteAsync sends through
 * SendRequestWithRetries. Each attempt rebuilds the XML body in a pooled memory stream, hashes it
 * for Content-MD5, signs the request and posts it. After a success status, ParseErrors walks the
 * response XML and turns each Error element into an ErrorInfo through ParserError. Deleted entries
 * are ignored, so an empty list means no key was reported as failed.
 */
using Codice.Utils.Buffers;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

//https://www.tencentcloud.com/document/product/436/8289
//https://www.tencentcloud.com/document/product/436/7730
//https://www.tencentcloud.com/document/product/436/7791
namespace DatalayerFs.Cloud.Tencent
{
    internal static class TencentDeleteMultipleObjects
    {
        /// <summary>
        /// Describes one failed key from the delete response; any field whose element was absent
        /// stays null.
        /// </summary>
        internal struct ErrorInfo
        {
            internal readonly string Key;
            internal readonly string Code;
            internal readonly string Message;

            internal ErrorInfo(string key, string code, string message)
            {
                Key = key;
                Code = code;
                Message = message;
            }
        }

        /// <summary>
        /// objectKeys is enumerated again on every retry, so it must yield the same keys each time.
        /// A non-success status left after the retries throws from EnsureSuccessStatusCode before
        /// the body is read.
        /// </summary>
        internal static async Task<List<ErrorInfo>> DeleteAsync(
            IEnumerable<string> objectKeys,
            byte[] signKey,
            string signKeyTime,
            TencentClient tencentClient,
            FlexibleBufferPool bufferPool,
            System.Threading.CancellationToken cancellationToken)
        {
            // A null key with value 'delete' serializes as the bare flag 'delete', so the request
            // URI is the bucket base plus '?delete'. The same collection goes to the signer, so
            // the query is part of the signature.
            var queryFields = System.Web.HttpUtility.ParseQueryString(string.Empty);
            queryFields.Add(null, "delete");
            Uri requestUri = new Uri(tencentClient.HttpClient.BaseAddress,"?" + queryFields.ToString());

            using (
                HttpResponseMessage response =
                    await SendRequestWithRetries.SendAsync(
                        cancelToken => SendDeleteMultipleObjectsRequestAsync(
                            requestUri, queryFields, objectKeys, signKey, signKeyTime, tencentClient, bufferPool, cancelToken),
                        cancellationToken))
            {
                response.EnsureSuccessStatusCode();

                // The response has the following format
                /*
                 <?xml version="1.0" encoding="UTF-8"?>
                <DeleteResult >
                  <!-- 
                    <Deleted>
                      <Key>test_org1/rep_010/abd</Key>
                      <VersionId>MTg0NDc0NDA3MzcwOTU1MTYxNSMxMi43Mzk2OTE5MjQzMzRFKzE4IzE4NDQ3NDQwNzM3MDk1NTE2MTU=</VersionId>
                      <DeleteMarker>true</DeleteMarker>
                      <DeleteMarkerVersionId>MTg0NDc0NDA1ODMxODA1NjA2NDIjMS4yOTAyMzcwNTk3MjkzRSsxOSMxODQ0NzQ0MDU4MzE4MDU2MDY0Mg==</DeleteMarkerVersionId>
                    </Deleted>
                    <Deleted>
                      <Key>test_org1/rep_010/blobs/22155_0</Key>
                      <VersionId>MTg0NDc0NDA3MzcwOTU1MTYxNSMxMi43Mzk2OTE5MjQzMzRFKzE4IzE4NDQ3NDQwNzM3MDk1NTE2MTU=</VersionId>
                      <DeleteMarker>true</DeleteMarker>
                      <DeleteMarkerVersionId>MTg0NDc0NDA1ODMxODA1NjA2NDIjMS4yOTAyMzcwNTk3MjkzRSsxOSMxODQ0NzQ0MDU4MzE4MDU2MDY0Mg==</DeleteMarkerVersionId>
                    </Deleted> 
                  -->
                  <!-- 
                    <Error>
                      <Key>test_org1/rep_010/123</Key>
                      <Code>accessDenied</Code>
                      <Message>icloud you do not have permission</Message>
                    </Error>
                  -->
                </DeleteResult>
                    */

                using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                {
                    // Errors are read straight from the response stream while the response is
                    // still undisposed.
                    List<ErrorInfo> errorInfoList = ParseErrors(responseStream);

                    return errorInfoList;
                }
            }
        }

        private static async Task<HttpResponseMessage> SendDeleteMultipleObjectsRequestAsync(
                    Uri requestUri,
                    System.Collections.Specialized.NameValueCollection queryFields,
                    IEnumerable<string> objectKeys,
                    byte[] signKey,
                    string signKeyTime,
                    TencentClient tencentClient,
                    FlexibleBufferPool bufferPool,
                    CancellationToken cancellationToken)
        {
                // The body starts in a 1024-byte pooled buffer, and the stream is disposed when
                // this attempt ends.
                using (BufferPoolMemoryStream ms = new BufferPoolMemoryStream(bufferPool, 1024))
                {
                    BuildDeleteRequestContent(objectKeys, ms);
                    // The stream is rewound here so the MD5 covers the body from its start, and
                    // rewound again below so StreamContent sends it from the start. Without either
                    // reset, nothing would be hashed or sent.
                    ms.Position = 0;

                    string md5 = CalculateMd5(ms);
                    ms.Position = 0;

                    // https://www.tencentcloud.com/document/product/436/7730
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, requestUri))
                    {
                        using (StreamContent content = new StreamContent(ms))
                        {
                        content.Headers.Add(CONTENT_TYPE, XML_MIME_TENCENT);
                        content.Headers.Add(CONTENT_MD5_HEADER, md5);

                            request.Content = content;
                            // The content headers are set before the authorization is computed
                            // because they are among the values passed to the signer, along with
                            // ms.Length as the body length.
                            request.Headers.TryAddWithoutValidation(AUTHORIZATION_HEADER,
                                TencentSignature.GetAuthorization(
                                    request.Method,
                                    requestUri,
                                    content.Headers,
                                    tencentClient.HttpClient.DefaultRequestHeaders,
                                    queryFields,
                                    ms.Length,
                                    tencentClient.SecretId,
                                    signKey,
                                    signKeyTime));

                        // SendAsync has finished sending the body before the using blocks dispose
                        // the request and its content.
                        HttpResponseMessage response = await tencentClient.HttpClient.SendAsync(
                            request, cancellationToken);
                        return response;
                        }
                    }
                }
        }

        /// <summary>
        /// Calculate the content MD5 of a stream
        /// </summary>
        private static string CalculateMd5(Stream content)
        {
            // Reads the stream from its current position to its end and returns the 16-byte digest
            // in Base64, the form the Content-MD5 header takes.
            using (System.Security.Cryptography.MD5 md5Hash = new System.Security.Cryptography.MD5CryptoServiceProvider())
            {
                return Convert.ToBase64String(md5Hash.ComputeHash(content));
            }
        }

        /// <summary>
        /// Delete multiple objects
        /// https://www.tencentcloud.com/document/product/436/7730#.E7.A4.BA.E4.BE.8B
        ///  <?xml version="1.0" encoding="UTF-8" ?>
        ///     <Delete>
        ///         <Quiet>true</Quiet>
        ///         <Object>
        ///             <Key>01.jpg</Key>
        ///         </Object>
        ///         <Object>
        ///             <Key>02.jpg</Key>
        ///         </Object>
        ///     </Delete>
        /// </summary>
        private static void BuildDeleteRequestContent(
            IEnumerable<string> keys,
            System.IO.Stream content)
        {
            // CloseOutput is false, so disposing the writer flushes the XML into the stream but
            // leaves the stream open for hashing and sending.
            var settings = new XmlWriterSettings
            {
                Encoding = Encoding.UTF8,
                Indent = true,
                CloseOutput = false,
            };

            using (XmlWriter writer = XmlWriter.Create(content, settings))
            {

                writer.WriteStartDocument();
                writer.WriteStartElement("Delete");
                // Quiet mode asks the service to list only the keys that failed, which is all
                // ParseErrors looks for.
                writer.WriteElementString("Quiet", "true");

                foreach (string key in keys)
                {
                    writer.WriteStartElement("Object");
                    // WriteElementString escapes characters such as '&' or '<' in a key.
                    writer.WriteElementString("Key", key);
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Parse any errors from the HTTP response
        ///
        /// DeleteResult
        ///     Deleted
        ///         Key
        ///         VersionId
        ///     Error
        ///         Key
        ///         Code
        ///         Message
        ///
        /// </summary>
        private static List<ErrorInfo> ParseErrors(System.IO.Stream responseStream)
        {
            List<ErrorInfo> errorInfos = new List<ErrorInfo>();
            using (XmlReader xmlReader = XmlReader.Create(responseStream))
            {
                // Element names are compared case-insensitively. An empty Error element is skipped
                // because it has no children to read.
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element &&
                        xmlReader.Name.Equals("Error", StringComparison.OrdinalIgnoreCase) &&
                        !xmlReader.IsEmptyElement)
                    {
                        errorInfos.Add(ParserError(xmlReader));
                    }
                }
            }

            return errorInfos;
        }

        /// <summary>
        /// Reads the children of the current Error element until its end tag. This leaves the
        /// reader on that end tag, so ParseErrors continues with the next sibling.
        /// </summary>
        private static ErrorInfo ParserError(XmlReader xmlReader)
        {
            string key = null;
            string code = null;
            string message = null;
            bool advanced = false;

            // ReadElementContentAsString and Skip already leave the reader on the next node, so
            // advanced tells the loop not to Read again. Without it, the node after Key, such as
            // Code, would be stepped over. Example: for an Error holding Key 'a' then Code 'b',
            // the loop reads Key, lands on Code with advanced true, reads Code, then reaches the
            // end tag and stops.
            while (advanced || xmlReader.Read())
            {
                advanced = false;
                if (xmlReader.NodeType == XmlNodeType.EndElement)
                {
                    if (xmlReader.Name.Equals("Error", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }

                // Whitespace and text between child elements are passed over here.
                if (xmlReader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (xmlReader.Name.Equals("Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = xmlReader.ReadElementContentAsString();
                    advanced = true;
                }
                else if (xmlReader.Name.Equals("Code", StringComparison.OrdinalIgnoreCase))
                {
                    code = xmlReader.ReadElementContentAsString();
                    advanced = true;
                }
                else if (xmlReader.Name.Equals("Message", StringComparison.OrdinalIgnoreCase))
                {
                    message = xmlReader.ReadElementContentAsString();
                    advanced = true;
                } else
                {
                    // Unknown child elements are skipped whole, including any nested content.
                    xmlReader.Skip();
                    advanced = true;
                }
            }

            return new ErrorInfo(key, code, message);
        }

        const string CONTENT_TYPE = "Content-Type";
        const string XML_MIME_TENCENT = "application/xml";
        const string CONTENT_MD5_HEADER = "Content-MD5";
        const string AUTHORIZATION_HEADER = "Authorization";
    }
}
