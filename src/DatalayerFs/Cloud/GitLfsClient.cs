/*
 * Turns Git LFS pointers into download descriptors with one POST to the Git LFS Batch API, then
 * opens each blob as a timed stream checked against its expected size. ResolveBlobDownloadsAsync
 * returns an array parallel to the input pointers, and a slot stays null when the server gave no
 * usable download for that pointer. StartBlobDownloadAsync takes one Download, sends the GET
 * reading only the headers first, and hands the response to a Reader, which then owns and disposes
 * it. Callers read segments with ReadNextAsync until it returns 0, and may call
 * EnsureEndOfStreamAsync to confirm that nothing follows the expected size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Data;
using Codice.LogWrapper;

namespace DatalayerFs.Cloud
{
    // Resolves the LFS blobs referenced by Git LFS pointers through the Git LFS Batch API and
    // provides streaming readers for their contents.
    internal sealed class GitLfsClient
    {
        /// <summary>
        /// One resolved blob download: the pointer it serves, the href to GET, the headers the
        /// batch response asked for (which may be null) and an Authorization value that
        /// ResolveBlobDownloadsAsync sets only when the href is on the repository's host and port.
        /// </summary>
        internal sealed class Download
        {
            internal readonly GitLfsPointer Pointer;
            internal readonly string Href;
            internal readonly Dictionary<string, string> Headers;
            internal readonly string AuthorizationHeaderValue; // null means anonymous

            internal Download(
                GitLfsPointer pointer,
                string href,
                Dictionary<string, string> headers,
                string authorizationHeaderValue)
            {
                Pointer = pointer;
                Href = href;
                Headers = headers;
                AuthorizationHeaderValue = authorizationHeaderValue;
            }
        }

        // Reads a blob body delivering bounded segments.
        internal sealed class Reader : IDisposable
        {
            /// <summary>
            /// Opens the body stream of a response sent with ResponseHeadersRead. The returned
            /// Reader owns both the response and the stream, so the caller disposes only the
            /// Reader; expectedLength is the pointer size that every byte read is counted against.
            /// </summary>
            internal static async Task<Reader> CreateAsync(
                HttpResponseMessage response,
                long expectedLength,
                TimeSpan segmentReadTimeout,
                CancellationToken ct)
            {
                Stream contentStream = await response.Content.ReadAsStreamAsync(ct)
                    .ConfigureAwait(false);

                return new Reader(response, contentStream, expectedLength, segmentReadTimeout);
            }

            Reader(
                HttpResponseMessage response,
                Stream contentStream,
                long expectedLength,
                TimeSpan segmentReadTimeout)
            {
                mResponse = response;
                mContentStream = contentStream;
                mExpectedLength = expectedLength;
                mSegmentReadTimeout = segmentReadTimeout;
            }

            /// <summary>
            /// The stream is disposed before the response it came from.
            /// </summary>
            public void Dispose()
            {
                mContentStream.Dispose();
                mResponse.Dispose();
            }

            /// <summary>
            /// Fills the whole buffer unless the body ends first, with one timeout covering the
            /// entire fill rather than each socket read. For example, 10 expected bytes and a 4
            /// byte buffer give 4, 4, 2, then 0 on the next call, where 0 means the body ended
            /// exactly at the expected length. An empty buffer returns 0 without reading.
            /// </summary>
            internal Task<int> ReadNextAsync(byte[] buffer, CancellationToken ct)
            {
                return ReadWithTimeoutAsync(
                    (timeoutCt) => FillBufferAsync(buffer, timeoutCt),
                    ct);
            }

            // Verifies that the content stream is exhausted; a body larger than expected is an error.
            internal async Task EnsureEndOfStreamAsync(CancellationToken ct)
            {
                // The probed byte is not added to mTotalRead, because any byte here already means
                // the body is too long.
                byte[] probe = new byte[1];
                int read = await ReadWithTimeoutAsync(
                    (timeoutCt) => mContentStream.ReadAsync(probe.AsMemory(0, 1), timeoutCt).AsTask(),
                    ct).ConfigureAwait(false);

                if (read == 0)
                    return;

                throw new Exception(string.Concat(
                    "Git LFS download produced more data than expected; expected ",
                    mExpectedLength.ToString(), " bytes"));
            }

            // The per segment deadline is applied by linking a timeout source: the cancellation
            // maps to TimeoutException while the outer cancellation propagates untouched.
            async Task<int> ReadWithTimeoutAsync(
                Func<CancellationToken, Task<int>> read,
                CancellationToken ct)
            {
                using CancellationTokenSource timeoutCts =
                    CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The deadline restarts on every call, so a slow but steady body passes as long as
                // each segment arrives in time.
                timeoutCts.CancelAfter(mSegmentReadTimeout);

                try
                {
                    return await read(timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The message truncates the timeout to whole seconds, so a 1.5 second timeout
                    // is reported as 1s.
                    throw new TimeoutException(string.Concat(
                        "Git LFS download did not deliver a segment within ",
                        ((int)mSegmentReadTimeout.TotalSeconds).ToString(), "s"));
                }
            }

            async Task<int> FillBufferAsync(byte[] buffer, CancellationToken ct)
            {
                // written counts the bytes placed in this buffer during this call, while
                // mTotalRead counts the bytes of the whole body across calls.
                int written = 0;
                int count = buffer.Length;

                while (written < count)
                {
                    int read = await mContentStream.ReadAsync(
                        buffer.AsMemory(written, count - written), ct).ConfigureAwait(false);

                    // A zero read is the end of the body. It is accepted only when exactly the
                    // pointer size has arrived, so a connection closed early raises
                    // EndOfStreamException instead of yielding a short blob.
                    if (read == 0)
                    {
                        if (mTotalRead == mExpectedLength)
                            return written;

                        throw new EndOfStreamException(string.Concat(
                            "Git LFS download ended mid-body; expected ",
                            mExpectedLength.ToString(), " bytes, got ", mTotalRead.ToString()));
                    }

                    mTotalRead += read;
                    // Checked after every read, so an oversized body fails as soon as it passes
                    // the expected length, even in the middle of a buffer: with 10 expected and 8
                    // already read, a read of 4 fails at 12.
                    if (mTotalRead > mExpectedLength)
                    {
                        throw new Exception(string.Concat(
                            "Git LFS download produced more data than expected; expected ",
                            mExpectedLength.ToString(), " bytes, got at least ",
                            mTotalRead.ToString()));
                    }

                    written += read;
                }

                return written;
            }

            /// <summary>
            /// Running total of body bytes across all ReadNextAsync calls; only FillBufferAsync
            /// updates it.
            /// </summary>
            long mTotalRead;
            readonly HttpResponseMessage mResponse;
            readonly Stream mContentStream;
            readonly long mExpectedLength;
            readonly TimeSpan mSegmentReadTimeout;
        }

        /// <summary>
        /// httpClient serves both the batch request and the blob downloads; segmentReadTimeout is
        /// handed to every Reader created here.
        /// </summary>
        internal GitLfsClient(HttpClient httpClient, TimeSpan segmentReadTimeout)
        {
            mHttpClient = httpClient;
            mSegmentReadTimeout = segmentReadTimeout;
        }

        // Resolves the download descriptors (href and required headers) of the blob objects
        // through the Git LFS Batch API. The credentials are only sent to the repository server.
        internal async Task<Download[]> ResolveBlobDownloadsAsync(
            string repoUrl,
            string lfsServerUrl,
            string token,
            IReadOnlyList<GitLfsPointer> pointers,
            CancellationToken ct)
        {
            // objectSpecs keeps one entry per pointer in input order, duplicates included, so
            // request entry i matches pointer i.
            BatchObjectSpec[] objectSpecs = new BatchObjectSpec[pointers.Count];
            var oidToIndex = new Dictionary<string, int>(pointers.Count);

            for (int i = 0; i < pointers.Count; i++)
            {
                GitLfsPointer pointer = pointers[i];
                // Response oids are looked up in oidToIndex in exactly this lowercase hex form.
                string oid = Convert.ToHexString(pointer.Oid.Hash).ToLowerInvariant();
                objectSpecs[i] = new BatchObjectSpec
                {
                    Oid = oid,
                    Size = pointers[i].Size
                };

                // Duplicate pointers share an oid; the last index wins and earlier slots are
                // filled from it once the response is read.
                oidToIndex[oid] = i;
            }

            var batchRequest = new BatchRequest
            {
                Objects = objectSpecs
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, lfsServerUrl);

            // A null or empty token means no credentials are used at all.
            string authorizationHeader = string.IsNullOrEmpty(token) ?
                null : GetBasicCredentials(token);

            // The Authorization header is attached only when the batch endpoint has the
            // repository's host and port, so a separate LFS server receives an anonymous request.
            if (authorizationHeader != null && IsSameServer(repoUrl, lfsServerUrl))
                request.Headers.Authorization = AuthenticationHeaderValue.Parse(authorizationHeader);

            request.Headers.Accept.ParseAdd(LFS_CONTENT_TYPE);
            request.Content = JsonContent.Create(batchRequest, options: JsonOptions);

            using HttpResponseMessage response = await mHttpClient.SendAsync(request, ct)
                .ConfigureAwait(false);

            // A non-success status throws before the body is parsed, so no partial result is
            // returned.
            response.EnsureSuccessStatusCode();

            // A body that is the JSON literal null is rejected here, while a missing objects array
            // is handled below.
            BatchResponse batchResponse = await response.Content.ReadFromJsonAsync<BatchResponse>(
                    JsonOptions, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException(
                    "Git LFS batch API returned null response");

            // The result is parallel to pointers, and a null slot marks a pointer with no usable
            // download, so callers must check for it. A response without objects yields an array
            // of nulls.
            var downloads = new Download[pointers.Count];
            if (batchResponse.Objects == null)
                return downloads;

            foreach (BatchObject obj in batchResponse.Objects)
            {
                // Objects whose oid was not requested are logged and skipped, never placed in any
                // slot.
                if (obj.Oid == null || !oidToIndex.TryGetValue(obj.Oid, out int index))
                {
                    mLog.Error(
                        "Can not reconcile returned BatchObject with the original LFS pointer, " +
                        "either the Oid is missing or it is not mapped to a requested pointer");
                    continue;
                }

                // A per-object error leaves only that slot null; the rest of the batch is still
                // used.
                if (obj.Error != null)
                {
                    mLog.ErrorFormat(
                        "BatchObject response for Oid {0} returned error {1}: {2}",
                        obj.Oid, obj.Error.Code, obj.Error.Message ?? "<Null message>");
                    continue;
                }

                if (obj.Actions?.Download == null ||
                    string.IsNullOrEmpty(obj.Actions.Download.Href))
                {
                    mLog.ErrorFormat(
                        "BatchObject response for Oid {0} does not have an associated " +
                        "download HREF", obj.Oid);
                    continue;
                }

                // Credentials follow the href only when it is on the repository's host and port;
                // an href on any other server gets null and is fetched without them.
                string hrefAuthorization = authorizationHeader != null &&
                    IsSameServer(repoUrl, obj.Actions.Download.Href) ?
                        authorizationHeader : null;

                // index is the last position of this oid, and earlier duplicates are filled by the
                // loop below.
                downloads[index] = new Download(
                    pointers[index],
                    obj.Actions.Download.Href,
                    obj.Actions.Download.Headers,
                    hrefAuthorization);
            }

            // Duplicate pointers reuse the download resolved for their shared oid.
            for (int i = 0; i < pointers.Count; i++)
            {
                if (downloads[i] != null)
                    continue;

                // Example: pointers [A, B, A] map A to 2 and B to 1; if A resolved, slot 0
                // receives a copy of slot 2 carrying pointers[0]. If A failed, both of its slots
                // stay null.
                Download resolved = downloads[oidToIndex[objectSpecs[i].Oid]];
                if (resolved != null)
                    downloads[i] = new Download(
                        pointers[i], resolved.Href, resolved.Headers, resolved.AuthorizationHeaderValue);
            }

            return downloads;
        }

        /// <summary>
        /// A token that already contains a colon is encoded as it is, while a bare token gets the
        /// fixed user name prefix, so abc becomes user:abc before UTF-8 Base64 encoding.
        /// </summary>
        static string GetBasicCredentials(string token)
        {
            string userPass = token.Contains(':') ? token : string.Concat("user:", token);
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(userPass));
            return "Basic " + base64;
        }

        /// <summary>
        /// Sends the GET with ResponseHeadersRead so the body is not buffered, then wraps the
        /// response in a Reader sized by the pointer. On a failed status or a failed stream open,
        /// the response is disposed here; on success the Reader owns it.
        /// </summary>
        internal async Task<Reader> StartBlobDownloadAsync(Download download, CancellationToken ct)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, download.Href);

            // the lfs auth descriptor is forwarded only to its origin server
            if (!string.IsNullOrEmpty(download.AuthorizationHeaderValue))
                request.Headers.Authorization = AuthenticationHeaderValue.Parse(
                    download.AuthorizationHeaderValue);

            // Server-requested headers are applied after the default Authorization so they can
            // override it. Names in ForbiddenDownloadHeaders are dropped with a warning.
            if (download.Headers != null)
            {
                foreach (KeyValuePair<string, string> header in download.Headers)
                {
                    if (IsForbiddenDownloadHeader(header.Key))
                    {
                        mLog.WarnFormat(
                            "Ignoring header '{0}' requested by the Git LFS server for a blob download",
                            header.Key);
                        continue;
                    }

                    // an authorization header requested by the server replaces the default one
                    if (string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                        request.Headers.Remove("Authorization");

                    // TryAddWithoutValidation skips the typed header parsing, and its result is
                    // ignored, so a header that still cannot be added is left out without notice.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            HttpResponseMessage response = await mHttpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            try
            {
                response.EnsureSuccessStatusCode();

                return await Reader.CreateAsync(
                    response, download.Pointer.Size, mSegmentReadTimeout, ct)
                    .ConfigureAwait(false);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }

        // Defensive comparison of the authority to avoid sending the scm credentials to a
        // third party server.
        static bool IsSameServer(string repoUrl, string lfsUrl)
        {
            // An unparsable URL on either side counts as a different server, so credentials are
            // withheld.
            if (!Uri.TryCreate(repoUrl, UriKind.Absolute, out Uri repoUri))
            {
                mLog.DebugFormat("Repo url cannot be parsed: '{0}'.", repoUrl);
                return false;
            }

            if (!Uri.TryCreate(lfsUrl, UriKind.Absolute, out Uri lfsUri))
            {
                mLog.DebugFormat("LFS url cannot be parsed: '{0}'.", lfsUrl);
                return false;
            }

            // Uri.Port supplies the scheme's default port, so an https URL without a port matches
            // the same host given with port 443, while http and https on one host differ as 80
            // versus 443. The path is not compared.
            if (string.Equals(repoUri.Host, lfsUri.Host, StringComparison.OrdinalIgnoreCase)
                && repoUri.Port == lfsUri.Port)
            {
                return true;
            }

            mLog.DebugFormat(
                "LFS url doesn't match with repo url. '{0}' vs '{1}'",
                repoUrl, lfsUrl);

            return false;
        }

        // Headers requested by a Git LFS server that could reach cloud metadata services
        // are rejected for blob downloads.
        static bool IsForbiddenDownloadHeader(string name)
        {
            // Case-insensitive linear scan over the six listed names.
            for (int i = 0; i < ForbiddenDownloadHeaders.Length; i++)
            {
                if (string.Equals(name, ForbiddenDownloadHeaders[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        const string LFS_CONTENT_TYPE = "application/vnd.git-lfs+json";

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");

        // Restricted list of headers used by the GCP and AWS metadata services
        // https://cloud.google.com/compute/docs/metadata/querying-metadata
        // https://docs.aws.amazon.com/AWSEC2/latest/UserGuide/ec2-instance-metadata.html
        static readonly string[] ForbiddenDownloadHeaders =
        {
            "Metadata-Flavor",
            "X-Google-Metadata-Request",
            "Metadata",
            "X-aws-ec2-metadata-token",
            "X-aws-ec2-metadata-token-ttl-seconds",
            "Host"
        };

        /// <summary>
        /// Null properties are left out of the serialized request; when reading, absent members
        /// stay null, and the response checks rely on that.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Request body: a download operation using the basic transfer, with one oid and size per
        /// pointer.
        /// </summary>
        sealed class BatchRequest
        {
            [JsonPropertyName("operation")]
            public string Operation { get; set; } = "download";

            [JsonPropertyName("transfers")]
            public string[] Transfers { get; set; } = new string[] { "basic" };

            [JsonPropertyName("objects")]
            public BatchObjectSpec[] Objects { get; set; }
        }

        sealed class BatchObjectSpec
        {
            [JsonPropertyName("oid")]
            public string Oid { get; set; }

            [JsonPropertyName("size")]
            public long Size { get; set; }
        }

        sealed class BatchResponse
        {
            [JsonPropertyName("objects")]
            public BatchObject[] Objects { get; set; }
        }

        /// <summary>
        /// ResolveBlobDownloadsAsync checks Error before Actions; Size is parsed but not used
        /// there.
        /// </summary>
        sealed class BatchObject
        {
            [JsonPropertyName("oid")]
            public string Oid { get; set; }

            [JsonPropertyName("size")]
            public long Size { get; set; }

            [JsonPropertyName("actions")]
            public BatchActions Actions { get; set; }

            [JsonPropertyName("error")]
            public BatchError Error { get; set; }
        }

        sealed class BatchActions
        {
            [JsonPropertyName("download")]
            public BatchAction Download { get; set; }
        }

        /// <summary>
        /// The JSON member is the singular header, mapped to Headers; these values are replayed on
        /// the blob GET.
        /// </summary>
        sealed class BatchAction
        {
            [JsonPropertyName("href")]
            public string Href { get; set; }

            [JsonPropertyName("header")]
            public Dictionary<string, string> Headers { get; set; }
        }

        sealed class BatchError
        {
            [JsonPropertyName("code")]
            public int Code { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Used for both the batch POST and the blob GETs; this class never disposes it.
        /// </summary>
        readonly HttpClient mHttpClient;
        readonly TimeSpan mSegmentReadTimeout;
    }
}
