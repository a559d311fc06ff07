/*
 * Resolves Git LFS objects through the batch API and moves their contents over HTTP. Callers first
 * pass pointers to ResolveBlobDownloadsAsync or ResolveBlobUploadsAsync. These deduplicate oids,
 * send batches of at most 100 with retries, and return one Download or Upload per pointer
 * position, or null where the server gave no usable action. A Download is opened with
 * StartBlobDownloadAsync, which returns a Reader that fills caller buffers under a per-read
 * timeout and checks the body length. An Upload is opened with StartBlobUpload, which returns a
 * Writer that feeds a PUT already in flight through a pipe; its CompleteAsync ends the body,
 * checks the response and posts the optional verify request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipelines;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Data;
using Codice.LogWrapper;

namespace Codice.CM.Server.Git.Lfs
{
    /// <summary>
    /// Holds only readonly configuration and no mutable state of its own. Each resolve, download or
    /// upload call builds its own requests and cancellation timers.
    /// </summary>
    internal sealed class GitLfsClient
    {
        /// <summary>
        /// One resolved download action for one pointer. Instances are built only by BuildDownload
        /// from a batch response object.
        /// </summary>
        internal sealed class Download
        {
            internal readonly GitLfsPointer Pointer;
            internal readonly string Href;
            /// <summary>
            /// Extra headers the server asked for on the GET, or null. StartBlobDownloadAsync
            /// filters them through ApplyActionHeaders before they touch the request.
            /// </summary>
            internal readonly Dictionary<string, string> Headers;
            /// <summary>
            /// Null when no credentials were given, or when Href is not on the repository's scheme,
            /// host and port. In that case the GET carries no Authorization unless the server's own
            /// headers supply one.
            /// </summary>
            internal readonly string AuthorizationHeaderValue;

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

        /// <summary>
        /// One resolved upload for one pointer, including the optional verify step and the earliest
        /// moment either action may expire.
        /// </summary>
        internal sealed class Upload
        {
            internal readonly GitLfsPointer Pointer;
            internal readonly string Href;
            internal readonly Dictionary<string, string> Headers;
            /// <summary>
            /// Null when the server returned no verify action or one with an empty href;
            /// VerifyBlobUploadAsync then skips verification.
            /// </summary>
            internal readonly string VerifyHref;
            internal readonly Dictionary<string, string> VerifyHeaders;
            internal readonly string UploadAuthorizationHeaderValue;
            internal readonly string VerifyAuthorizationHeaderValue;
            /// <summary>
            /// Null means no usable expiry was given, or it lay beyond DateTimeOffset.MaxValue.
            /// Otherwise it is the earlier of the upload and verify expiries.
            /// </summary>
            internal readonly DateTimeOffset? ExpiresAt;

            // A null Href means the server reported the object as already uploaded: nothing to send
            internal bool NeedsTransfer { get { return Href != null; } }

            internal Upload(
                GitLfsPointer pointer,
                string href,
                Dictionary<string, string> headers,
                string verifyHref,
                Dictionary<string, string> verifyHeaders,
                string uploadAuthorizationHeaderValue,
                string verifyAuthorizationHeaderValue,
                DateTimeOffset? expiresAt)
            {
                Pointer = pointer;
                Href = href;
                Headers = headers;
                VerifyHref = verifyHref;
                VerifyHeaders = verifyHeaders;
                UploadAuthorizationHeaderValue = uploadAuthorizationHeaderValue;
                VerifyAuthorizationHeaderValue = verifyAuthorizationHeaderValue;
                ExpiresAt = expiresAt;
            }

            /// <summary>
            /// True only when an expiry is known and falls at or before now + margin. For example,
            /// an expiry of 12:10 with now 12:05 and a 10 minute margin gives 12:15 &gt;= 12:10, so
            /// it returns true; with no ExpiresAt it is always false.
            /// </summary>
            internal bool ExpiresWithin(DateTimeOffset now, TimeSpan margin)
            {
                return ExpiresAt.HasValue && ExpiresAt.Value <= now + margin;
            }
        }

        /// <summary>
        /// Uses 100 s per request, 120 s per upload segment, 300 s per download segment and the
        /// five default batch retry waits.
        /// </summary>
        internal GitLfsClient(HttpClient httpClient)
            : this(
                httpClient,
                DEFAULT_REQUEST_TIMEOUT,
                DEFAULT_UPLOAD_SEGMENT_TIMEOUT,
                DEFAULT_DOWNLOAD_SEGMENT_TIMEOUT)
        {
        }

        internal GitLfsClient(
            HttpClient httpClient,
            TimeSpan requestTimeout,
            TimeSpan uploadSegmentTimeout,
            TimeSpan downloadSegmentTimeout)
            : this(
                httpClient,
                requestTimeout,
                uploadSegmentTimeout,
                downloadSegmentTimeout,
                DEFAULT_BATCH_RETRY_WAIT_MSECS)
        {
        }

        /// <summary>
        /// The length of batchRetryWaitMsecs is the number of batch retries, and each entry is the
        /// wait before that retry. The same array also drives the waits between verify attempts in
        /// uploads.
        /// </summary>
        internal GitLfsClient(
            HttpClient httpClient,
            TimeSpan requestTimeout,
            TimeSpan uploadSegmentTimeout,
            TimeSpan downloadSegmentTimeout,
            int[] batchRetryWaitMsecs)
        {
            mHttpClient = httpClient;
            mRequestTimeout = requestTimeout;
            mUploadSegmentTimeout = uploadSegmentTimeout;
            mDownloadSegmentTimeout = downloadSegmentTimeout;
            mBatchRetryWaitMsecs = batchRetryWaitMsecs;
        }

        /// <summary>
        /// Result has one slot per pointer, at the same index. A slot stays null when the server
        /// omitted the object, reported an error for it, or gave no download href.
        /// </summary>
        internal Task<Download[]> ResolveBlobDownloadsAsync(
            string repoUrl,
            string lfsServerUrl,
            GitCredentials? credentials,
            IReadOnlyList<GitLfsPointer> pointers,
            CancellationToken ct)
        {
            return ResolveInBatchesAsync(
                repoUrl,
                lfsServerUrl,
                credentials,
                DOWNLOAD_OPERATION,
                pointers,
                BuildDownload,
                ct);
        }

        /// <summary>
        /// Slots follow pointer order like downloads. An Upload with NeedsTransfer false means the
        /// server already has the object, while a null slot means the object could not be resolved.
        /// </summary>
        internal Task<Upload[]> ResolveBlobUploadsAsync(
            string repoUrl,
            string lfsServerUrl,
            GitCredentials? credentials,
            IReadOnlyList<GitLfsPointer> pointers,
            CancellationToken ct)
        {
            return ResolveInBatchesAsync(
                repoUrl,
                lfsServerUrl,
                credentials,
                UPLOAD_OPERATION,
                pointers,
                BuildUpload,
                ct);
        }

        /// <summary>
        /// Returns a Reader that owns the response. The caller must dispose it to release the
        /// connection.
        /// </summary>
        internal async Task<Reader> StartBlobDownloadAsync(
            Download download,
            CancellationToken ct)
        {
            HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Get, download.Href);
            ApplyActionHeaders(
                request, download.AuthorizationHeaderValue, download.Headers);

            HttpResponseMessage response;

            // This linked timer only covers sending the request and receiving the headers. Because
            // the call uses ResponseHeadersRead, the body is governed later by the Reader's
            // per-segment timeout.
            using (CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeoutCts.CancelAfter(mRequestTimeout);

                try
                {
                    response = await mHttpClient.SendAsync(
                        request,
                        HttpCompletionOption.ResponseHeadersRead,
                        timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
                {
                    // Only the timer fired here, because a cancellation coming from ct itself is
                    // excluded by the filter and propagates unchanged.
                    throw BuildRequestTimeoutException(download.Href, mRequestTimeout, e);
                }
            }

            try
            {
                // A non-success status throws HttpRequestException, which the catch below turns
                // into disposing the response before rethrowing.
                response.EnsureSuccessStatusCode();

                return await Reader.CreateAsync(
                    response,
                    download.Pointer.Size,
                    mDownloadSegmentTimeout,
                    ct).ConfigureAwait(false);
            }
            catch
            {
                // Until a Reader exists, nothing else owns the response, so it is released here on
                // any failure, including cancellation while opening the content stream.
                response.Dispose();
                throw;
            }
        }

        internal Writer StartBlobUpload(
            Upload upload,
            CancellationToken ct)
        {
            // Objects the server already stores have no upload href. The caller gets null and must
            // treat that as nothing to send.
            if (!upload.NeedsTransfer)
                return null;

            return Writer.Create(
                mHttpClient,
                upload,
                mRequestTimeout,
                mUploadSegmentTimeout,
                mBatchRetryWaitMsecs,
                ct);
        }

        /// <summary>
        /// Shared by both operations. It deduplicates oids, sends them in slices of
        /// MAX_BATCH_OBJECTS, and fans each returned object out to every pointer index with that
        /// oid through buildResult. Slots that no returned object fills stay null.
        /// </summary>
        async Task<T[]> ResolveInBatchesAsync<T>(
            string repoUrl,
            string lfsServerUrl,
            GitCredentials? credentials,
            string operation,
            IReadOnlyList<GitLfsPointer> pointers,
            Func<BatchObject, GitLfsPointer, string, string, DateTimeOffset, T> buildResult,
            CancellationToken ct)
            where T : class
        {
            // Every slot starts null and is only overwritten for objects that the server returned
            // without an error.
            T[] result = new T[pointers.Count];

            // Computed once for the batch endpoint. Credentials go to the LFS server only when it
            // shares scheme, host and port with the repository URL.
            string batchAuthorizationHeader = GetAuthorizationHeaderForUrl(
                repoUrl,
                lfsServerUrl,
                BuildAuthorizationHeader(credentials));

            // Several pointers can share an oid. We deduplicate the
            // requested objects but keep every pointer mapped to its oid
            List<string> uniqueOids = new List<string>(pointers.Count);
            Dictionary<string, List<int>> oidToIndexes =
                GroupIndexesByOid(pointers, uniqueOids);

            int start = 0;

            // Example: 230 unique oids are sent as slices starting at 0, 100 and 200, with counts
            // 100, 100 and 30.
            while (start < uniqueOids.Count)
            {
                int count = Math.Min(MAX_BATCH_OBJECTS, uniqueOids.Count - start);

                (BatchResponse response, DateTimeOffset requestedAt) = await SendBatchWithRetriesAsync(
                    lfsServerUrl,
                    batchAuthorizationHeader,
                    operation,
                    BuildObjectSpecs(pointers, uniqueOids, start, count, oidToIndexes),
                    ct).ConfigureAwait(false);

                // A response without an objects array leaves this whole slice unresolved rather
                // than failing.
                if (response.Objects != null)
                {
                    foreach (BatchObject obj in response.Objects)
                    {
                        // Objects that carry an unknown or missing oid, or an error, are skipped
                        // after TryGetObjectIndexes logs them.
                        if (!TryGetObjectIndexes(obj, oidToIndexes, out List<int> indexes))
                            continue;

                        foreach (int index in indexes)
                        {
                            // requestedAt is the moment the successful attempt began, so
                            // expires_in durations are counted from before the request was sent.
                            result[index] = buildResult(
                                obj,
                                pointers[index],
                                repoUrl,
                                batchAuthorizationHeader,
                                requestedAt);
                        }
                    }
                }

                // Safe to step by the full batch size, because the last slice's count was already
                // clamped by Math.Min and the loop then ends.
                start += MAX_BATCH_OBJECTS;
            }

            return result;
        }

        /// <summary>
        /// With N wait entries it makes up to N + 1 attempts; with the defaults that is 6. Only
        /// errors for which GitLfsTransientError.Is returns true are retried, and only while the
        /// caller has not cancelled; anything else propagates at once.
        /// </summary>
        async Task<(BatchResponse Response, DateTimeOffset RequestedAt)> SendBatchWithRetriesAsync(
            string lfsServerUrl,
            string authorizationHeader,
            string operation,
            BatchObjectSpec[] specs,
            CancellationToken ct)
        {
            int retry = 0;

            while (true)
            {
                // Taken before each attempt so that the returned time belongs to the request whose
                // response is used.
                DateTimeOffset requestedAt = DateTimeOffset.UtcNow;

                try
                {
                    BatchResponse response = await SendBatchAsync(
                        lfsServerUrl, authorizationHeader, operation, specs, ct).ConfigureAwait(false);
                    return (response, requestedAt);
                }
                catch (Exception e) when (
                    GitLfsTransientError.Is(e) && !ct.IsCancellationRequested)
                {
                    // Once every wait has been used, the last transient error is logged and
                    // rethrown. An empty wait array therefore means a single attempt.
                    if (retry == mBatchRetryWaitMsecs.Length)
                    {
                        mLog.ErrorFormat(
                            "Git LFS {0} batch request to {1} failed after {2} retries. Error: {3}",
                            operation, RemoveUrlCredentials.FromHref(lfsServerUrl), retry, e.Message);
                        throw;
                    }

                    mLog.WarnFormat(
                        "Git LFS {0} batch request to {1} failed, retry {2}/{3} after {4}ms. Error: {5}",
                        operation, RemoveUrlCredentials.FromHref(lfsServerUrl),
                        retry + 1, mBatchRetryWaitMsecs.Length,
                        mBatchRetryWaitMsecs[retry], e.Message);

                    // Caller cancellation during the wait ends the loop with
                    // OperationCanceledException instead of another attempt.
                    await Task.Delay(mBatchRetryWaitMsecs[retry], ct).ConfigureAwait(false);
                    retry++;
                }
            }
        }

        /// <summary>
        /// Sends one batch POST and parses the JSON reply. A single request timeout covers both
        /// sending and reading the body.
        /// </summary>
        async Task<BatchResponse> SendBatchAsync(
            string lfsServerUrl,
            string authorizationHeader,
            string operation,
            BatchObjectSpec[] specs,
            CancellationToken ct)
        {
            BatchRequest batch = new BatchRequest
            {
                Operation = operation,
                Objects = specs
            };

            using HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Post, lfsServerUrl);

            // Null means no credentials apply to this endpoint, so the request goes
            // unauthenticated.
            if (authorizationHeader != null)
                request.Headers.Authorization =
                    AuthenticationHeaderValue.Parse(authorizationHeader);

            // The batch API is asked for its LFS JSON media type. Null properties are left out of
            // the body because JsonOptions ignores them when writing.
            request.Headers.Accept.ParseAdd(LFS_CONTENT_TYPE);
            request.Content = JsonContent.Create(batch, options: JsonOptions);

            using CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timer is shared by SendAsync and ReadFromJsonAsync, so a slow body read also
            // counts against mRequestTimeout.
            timeoutCts.CancelAfter(mRequestTimeout);

            try
            {
                using HttpResponseMessage response =
                    await mHttpClient.SendAsync(request, timeoutCts.Token)
                        .ConfigureAwait(false);

                response.EnsureSuccessStatusCode();

                // A JSON literal null deserializes to null and is turned into an exception rather
                // than returned.
                return await response.Content.ReadFromJsonAsync<BatchResponse>(
                    JsonOptions, timeoutCts.Token).ConfigureAwait(false) ??
                    throw new InvalidOperationException(
                        "Git LFS batch API returned null response");
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                // Reached only when the timer fired and ct was not cancelled. The resulting
                // TimeoutException is then judged by GitLfsTransientError.Is in the retry loop.
                throw BuildRequestTimeoutException(lfsServerUrl, mRequestTimeout, e);
            }
        }

        /// <summary>
        /// Matches the buildResult delegate shape. Returning null leaves the pointer's slot empty.
        /// </summary>
        static Download BuildDownload(
            BatchObject obj,
            GitLfsPointer pointer,
            string repoUrl,
            string authorizationHeader,
            DateTimeOffset requestedAt)
        {
            // Both a missing download action and an empty href count as unusable for this object.
            if (obj.Actions?.Download == null || string.IsNullOrEmpty(obj.Actions.Download.Href))
            {
                mLog.ErrorFormat(
                    "BatchObject response for Oid {0} does not have an associated download HREF",
                    obj.Oid);
                return null;
            }

            // The authorization header is chosen per href, so a download hosted elsewhere gets no
            // credentials.
            return new Download(
                pointer,
                obj.Actions.Download.Href,
                obj.Actions.Download.Headers,
                GetAuthorizationHeaderForUrl(
                    repoUrl,
                    obj.Actions.Download.Href,
                    authorizationHeader));
        }

        /// <summary>
        /// Distinguishes three cases: no upload action gives an Upload that needs no transfer, an
        /// upload action without href gives null, and otherwise a full Upload with optional verify
        /// data is built.
        /// </summary>
        static Upload BuildUpload(
            BatchObject obj,
            GitLfsPointer pointer,
            string repoUrl,
            string authorizationHeader,
            DateTimeOffset requestedAt)
        {
            BatchAction upload = obj.Actions?.Upload;

            if (upload == null)
            {
                // No upload action: the server already has this object
                return new Upload(
                    pointer,
                    null, null,
                    null, null,
                    null, null,
                    null);
            }

            // An upload action without a target is treated as unresolvable, unlike an absent
            // action.
            if (string.IsNullOrEmpty(upload.Href))
            {
                mLog.ErrorFormat(
                    "BatchObject response for Oid {0} has an upload action without HREF",
                    obj.Oid);
                return null;
            }

            BatchAction verify = obj.Actions.Verify;
            // Verify is optional. An empty href is normalized to null so the rest of the code only
            // checks for null.
            string verifyHref = string.IsNullOrEmpty(verify?.Href) ? null : verify.Href;

            string uploadAuthorization = GetAuthorizationHeaderForUrl(
                repoUrl,
                upload.Href,
                authorizationHeader);

            // Verify credentials follow the same same-server rule as the upload href, judged
            // separately for each URL.
            string verifyAuthorization = verifyHref == null
                ? null
                : GetAuthorizationHeaderForUrl(
                    repoUrl,
                    verifyHref,
                    authorizationHeader);

            // The server may expire the upload action and the verify action independently, so the
            // Earliest of both is enough to know when we have to start a new batch for another upload
            DateTimeOffset? expiresAt = GetExpiration(upload, requestedAt);

            if (verifyHref != null)
                expiresAt = Earliest(expiresAt, GetExpiration(verify, requestedAt));

            return new Upload(
                pointer,
                upload.Href,
                upload.Headers,
                verifyHref,
                verifyHref == null ? null : verify.Headers,
                uploadAuthorization,
                verifyAuthorization,
                expiresAt);
        }

        /// <summary>
        /// Converts one action's expiry into an absolute time, or null when it has none. A positive
        /// expires_in wins over expires_at; zero or negative values fall through to expires_at.
        /// Absent properties leave the JsonElement Undefined, so both checks fail and the result is
        /// null.
        /// </summary>
        static DateTimeOffset? GetExpiration(BatchAction action, DateTimeOffset requestedAt)
        {
            if (action == null)
                return null;

            // Example: requestedAt 12:00:00 and expires_in 3600 give 13:00:00.
            if (action.ExpiresIn.ValueKind == JsonValueKind.Number &&
                action.ExpiresIn.TryGetInt64(out long seconds) &&
                seconds > 0)
            {
                return AddSeconds(requestedAt, seconds);
            }

            // A timestamp without an offset is read as UTC, and parsing uses the invariant culture
            // so that server strings do not depend on local settings.
            if (action.ExpiresAt.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(
                    action.ExpiresAt.GetString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out DateTimeOffset expiresAt))
            {
                return expiresAt;
            }

            return null;
        }

        /// <summary>
        /// Adds without overflowing. A non-positive value returns the time unchanged, and a value
        /// that would pass DateTimeOffset.MaxValue returns null, which callers treat as no known
        /// expiry.
        /// </summary>
        static DateTimeOffset? AddSeconds(DateTimeOffset time, long seconds)
        {
            if (seconds <= 0)
                return time;

            // Comparing against the remaining span first avoids the ArgumentOutOfRangeException
            // that AddSeconds would throw past MaxValue.
            if (seconds >= (DateTimeOffset.MaxValue - time).TotalSeconds)
                return null;

            return time.AddSeconds(seconds);
        }

        /// <summary>
        /// Null means no expiry, so it never wins over a real time. For example, (null, 13:00)
        /// gives 13:00, and (12:30, 13:00) gives 12:30.
        /// </summary>
        static DateTimeOffset? Earliest(DateTimeOffset? a, DateTimeOffset? b)
        {
            if (a == null)
                return b;
            if (b == null)
                return a;
            return a.Value <= b.Value ? a : b;
        }

        /// <summary>
        /// Streams one upload body. The PUT is started at creation and reads from a pipe, while the
        /// caller pushes chunks with WriteNextAsync and finishes with CompleteAsync. Dispose is
        /// required in every case, because it releases the request, the timer and the response.
        /// </summary>
        internal sealed class Writer : IDisposable
        {
            /// <summary>
            /// Returns with the request already in flight, so no body bytes are needed for the send
            /// to begin.
            /// </summary>
            internal static Writer Create(
                HttpClient httpClient,
                Upload upload,
                TimeSpan requestTimeout,
                TimeSpan segmentTimeout,
                int[] verifyRetryWaitMsecs,
                CancellationToken ct)
            {
                // The pipe decouples the caller's writes from HttpClient's reads. A flush waits
                // while the unread data exceeds the pipe's pause threshold, which applies
                // back-pressure to the caller.
                Pipe pipe = new Pipe();

                HttpRequestMessage request = new HttpRequestMessage(
                    HttpMethod.Put,
                    upload.Href);
                // The content stream completes the pipe reader when it is disposed together with
                // the request.
                request.Content = new StreamContent(pipe.Reader.AsStream(leaveOpen: false));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(
                    UPLOAD_CONTENT_TYPE);
                // The body length is declared up front from the pointer size. WriteNextAsync and
                // CompleteAsync enforce that exactly this many bytes are written.
                request.Content.Headers.ContentLength = upload.Pointer.Size;

                // The headers the server asked for must be applied before SendAsync
                // reads the content headers
                ApplyActionHeaders(
                    request, upload.UploadAuthorizationHeaderValue, upload.Headers);

                // If the length no longer matches the pointer size, nothing has been sent yet, so
                // the request is disposed here before the exception leaves.
                if (request.Content.Headers.ContentLength != upload.Pointer.Size)
                {
                    request.Dispose();

                    throw new InvalidOperationException(
                        "Git LFS upload Content-Length was changed by the action headers");
                }

                // This source is the only timer for the whole transfer. It starts with the segment
                // timeout and is pushed forward after each chunk, and switched to the request
                // timeout in CompleteAsync.
                CancellationTokenSource cts =
                    CancellationTokenSource.CreateLinkedTokenSource(ct);

                cts.CancelAfter(segmentTimeout);

                // Not awaited here. The task is observed by WriteNextAsync, CompleteAsync and, for
                // cleanup, Dispose.
                Task<HttpResponseMessage> sendTask = httpClient.SendAsync(request, cts.Token);

                return new Writer(
                    httpClient,
                    request,
                    upload,
                    pipe,
                    sendTask,
                    cts,
                    requestTimeout,
                    segmentTimeout,
                    verifyRetryWaitMsecs,
                    ct);
            }

            /// <summary>
            /// Writes one chunk and waits until the pipe accepts it. It throws before writing when
            /// the chunk would pass the declared size; for example, 900 bytes already written plus
            /// 200 more against a size of 1000 fails with "got at least 1100".
            /// </summary>
            internal async Task WriteNextAsync(ReadOnlyMemory<byte> data, CancellationToken ct)
            {
                if (mTotalWritten + data.Length > mUpload.Pointer.Size)
                {
                    throw new InvalidOperationException(
                        "Git LFS upload produced more data than expected; expected " +
                        mUpload.Pointer.Size + " bytes, got at least " + (mTotalWritten + data.Length));
                }

                // The server already answered, so nothing more is written. This returns quietly
                // only when the response is a success and every byte was already sent.
                if (mSendTask.IsCompleted)
                {
                    await CheckEndedSendAsync().ConfigureAwait(false);
                    return;
                }

                Task<FlushResult> flushTask = mPipe.Writer.WriteAsync(data, ct).AsTask();
                // Counted as soon as the write is queued, so progress in error messages includes
                // bytes that may still sit in the pipe.
                mTotalWritten += data.Length;

                // Either the flush completes for the data the server reads, or the HTTP task
                // completes/fails because the server ended the transfer
                Task winner = await Task.WhenAny(flushTask, mSendTask).ConfigureAwait(false);

                // The send finished while this flush was pending, typically with an early server
                // response or a failure.
                if (winner == mSendTask)
                {
                    if (!flushTask.IsCompleted)
                    {
                        // The server ended the transfer early; the flush would hang forever since the
                        // reader is gone and the pipe has no writer timeout
                        mPipe.Writer.CancelPendingFlush();
                    }

                    // After CancelPendingFlush this completes with a canceled FlushResult instead
                    // of throwing, and the send's outcome then decides the error.
                    await flushTask.ConfigureAwait(false);
                    await CheckEndedSendAsync().ConfigureAwait(false);
                    return;
                }

                // Example: with a 120 s segment timeout, every accepted chunk gives the remaining
                // body a fresh 120 s, and a stall of longer than that between chunks cancels the
                // send.
                FlushResult result = await flushTask.ConfigureAwait(false);

                // A chunk is progress: the window for the whole remaining body starts over per chunk,
                // so uploading several gigabytes is never cut by a single object timeout
                mCts.CancelAfter(mSegmentTimeout);

                // A completed result means the reader side stopped consuming, so the send's
                // outcome is checked now rather than on the next write.
                if (result.IsCompleted)
                    await CheckEndedSendAsync().ConfigureAwait(false);
            }

            /// <summary>
            /// Must be called once after all bytes are written. A short body is rejected before the
            /// pipe is closed, so the server never receives a truncated upload as finished.
            /// </summary>
            internal async Task CompleteAsync(CancellationToken ct)
            {
                if (mTotalWritten != mUpload.Pointer.Size)
                {
                    throw new InvalidOperationException(
                        "Git LFS upload ended before the expected size; expected " +
                        mUpload.Pointer.Size + " bytes, got " + mTotalWritten);
                }

                // Completing the writer ends the request body that HttpClient reads.
                await mPipe.Writer.CompleteAsync().ConfigureAwait(false);

                // PUT -> 200 OK, or 202 Accepted when the server needs to finish processing first
                mCts.CancelAfter(mRequestTimeout);

                // The response is not disposed here; ReleaseAfterSend disposes it when Dispose is
                // called.
                HttpResponseMessage response = await AwaitSendAsync().ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // Verification runs with the caller's token and fresh per-request timers,
                // independent of mCts.
                await VerifyBlobUploadAsync(
                    mHttpClient,
                    mUpload,
                    mRequestTimeout,
                    mVerifyRetryWaitMsecs,
                    ct).ConfigureAwait(false);

                // Set only after both the PUT and the verify succeeded, so any earlier failure
                // makes Dispose cancel the transfer.
                mbIsCompleted = true;
            }

            /// <summary>
            /// Releases the transfer without blocking. An unfinished upload is cancelled and its
            /// pipe failed, and cleanup of the request, timer and response runs when the send task
            /// ends.
            /// </summary>
            public void Dispose()
            {
                if (!mbIsCompleted)
                {
                    // Cancel the request, then unblock a write pending on a full pipe
                    mCts.Cancel();
                    mPipe.Writer.Complete(
                        new OperationCanceledException(
                            "Git LFS upload was disposed before completion"));
                }

                // Dispose the request once the send completes or it is cancelled
                mSendTask.ContinueWith(
                    ReleaseAfterSend,
                    this,
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }

            /// <summary>
            /// Called once the send has ended. A non-success status throws, and a success that
            /// arrived before all bytes were written throws IOException; for example, a 200 after
            /// 4096 of 10000 bytes reports "after 4096 of 10000 bytes".
            /// </summary>
            async Task CheckEndedSendAsync()
            {
                HttpResponseMessage response = await AwaitSendAsync().ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                // A success status is accepted only when the whole declared body was handed to the
                // pipe.
                if (mTotalWritten == mUpload.Pointer.Size)
                    return;

                throw new IOException(
                    "Git LFS server ended the upload after " + mTotalWritten +
                    " of " + mUpload.Pointer.Size + " bytes");
            }

            /// <summary>
            /// Cancellation that did not come from the creation token is reported as a timeout with
            /// the bytes written so far, because mCts is otherwise cancelled only by its own timer
            /// or by Dispose.
            /// </summary>
            async Task<HttpResponseMessage> AwaitSendAsync()
            {
                try
                {
                    return await mSendTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException e) when (!mCallerCt.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        "Git LFS upload stalled or the server did not answer in time after " +
                        mTotalWritten + " of " + mUpload.Pointer.Size + " bytes", e);
                }
            }

            /// <summary>
            /// Runs as the continuation set up in Dispose. It disposes the response if there is
            /// one, then the request and the timer source, in that order once the send can no
            /// longer use them.
            /// </summary>
            static void ReleaseAfterSend(Task<HttpResponseMessage> sendTask, object state)
            {
                Writer writer = (Writer)state;

                // Reading Exception marks a failed or faulted send as observed, so it is not
                // reported later as an unobserved task exception.
                if (sendTask.IsCompletedSuccessfully)
                    sendTask.Result.Dispose();
                else
                    _ = sendTask.Exception;

                writer.mRequest.Dispose();
                writer.mCts.Dispose();
            }

            Writer(
                HttpClient httpClient,
                HttpRequestMessage request,
                Upload upload,
                Pipe pipe,
                Task<HttpResponseMessage> sendTask,
                CancellationTokenSource cts,
                TimeSpan requestTimeout,
                TimeSpan segmentTimeout,
                int[] verifyRetryWaitMsecs,
                CancellationToken callerCt)
            {
                mHttpClient = httpClient;
                mRequest = request;
                mUpload = upload;
                mPipe = pipe;
                mSendTask = sendTask;
                mCts = cts;
                mRequestTimeout = requestTimeout;
                mSegmentTimeout = segmentTimeout;
                mVerifyRetryWaitMsecs = verifyRetryWaitMsecs;
                mCallerCt = callerCt;
            }

            /// <summary>
            /// Set only at the end of a successful CompleteAsync and read by Dispose to choose
            /// between cancelling and plain cleanup.
            /// </summary>
            bool mbIsCompleted;
            /// <summary>
            /// Bytes handed to the pipe so far. It stays between 0 and the pointer size, because
            /// WriteNextAsync checks the bound before adding.
            /// </summary>
            long mTotalWritten;

            readonly HttpClient mHttpClient;
            readonly HttpRequestMessage mRequest;
            readonly Upload mUpload;
            readonly Pipe mPipe;
            readonly Task<HttpResponseMessage> mSendTask;
            /// <summary>
            /// Linked to the creation token. Its deadline is moved by WriteNextAsync and
            /// CompleteAsync, it is cancelled by Dispose, and it is disposed only in
            /// ReleaseAfterSend.
            /// </summary>
            readonly CancellationTokenSource mCts;
            readonly TimeSpan mRequestTimeout;
            readonly TimeSpan mSegmentTimeout;
            readonly int[] mVerifyRetryWaitMsecs;
            /// <summary>
            /// The creation token, used to tell a caller cancellation apart from a timer
            /// cancellation of the send.
            /// </summary>
            readonly CancellationToken mCallerCt;

            const string UPLOAD_CONTENT_TYPE = "application/octet-stream";
        }

        /// <summary>
        /// Body of the batch POST. Only basic transfers are offered, so every href is used with
        /// plain HTTP GET or PUT.
        /// </summary>
        sealed class BatchRequest
        {
            [JsonPropertyName("operation")]
            public string Operation { get; set; }

            [JsonPropertyName("objects")]
            public BatchObjectSpec[] Objects { get; set; }

            [JsonPropertyName("transfers")]
            public string[] Transfers { get; set; } = { "basic" };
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
        /// One per-object entry of the batch response. Objects with Error set are logged and
        /// skipped by TryGetObjectIndexes.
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

            [JsonPropertyName("upload")]
            public BatchAction Upload { get; set; }

            [JsonPropertyName("verify")]
            public BatchAction Verify { get; set; }
        }

        /// <summary>
        /// One href with its headers and optional expiry. The JSON key for headers is the singular
        /// "header".
        /// </summary>
        sealed class BatchAction
        {
            [JsonPropertyName("href")]
            public string Href { get; set; }

            [JsonPropertyName("header")]
            public Dictionary<string, string> Headers { get; set; }

            /// <summary>
            /// Both expiry fields are kept as JsonElement so any JSON value deserializes without
            /// failing the whole response, and GetExpiration picks only a number or a string.
            /// </summary>
            [JsonPropertyName("expires_in")]
            public JsonElement ExpiresIn { get; set; }

            [JsonPropertyName("expires_at")]
            public JsonElement ExpiresAt { get; set; }
        }

        /// <summary>
        /// Per-object failure reported by the server. Only its code and message are logged.
        /// </summary>
        sealed class BatchError
        {
            [JsonPropertyName("code")]
            public int Code { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// Reads one download body in caller-sized chunks. It tracks the total so that a short body
        /// and an over-long body both throw, and it owns the response and the content stream until
        /// Dispose.
        /// </summary>
        internal sealed class Reader : IDisposable
        {
            /// <summary>
            /// From here on the Reader owns the response; if opening the stream throws,
            /// StartBlobDownloadAsync disposes it.
            /// </summary>
            internal static async Task<Reader> CreateAsync(
                HttpResponseMessage response,
                long expectedLength,
                TimeSpan segmentTimeout,
                CancellationToken ct)
            {
                Stream content = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                return new Reader(response, content, expectedLength, segmentTimeout);
            }

            /// <summary>
            /// Fills the whole buffer unless the body ends. A result smaller than buffer.Length,
            /// including 0, only happens once exactly the expected length has been read. Each call
            /// gets one segment timeout for the whole buffer.
            /// </summary>
            internal Task<int> ReadNextAsync(byte[] buffer, CancellationToken ct)
            {
                return ReadWithTimeoutAsync(
                    timeoutCt => FillBufferAsync(buffer, timeoutCt), ct);
            }

            /// <summary>
            /// Called after the expected bytes are read. It tries one more byte and throws if the
            /// server sent any, so a body longer than declared is not silently accepted.
            /// </summary>
            internal async Task EnsureEndOfStreamAsync(CancellationToken ct)
            {
                byte[] probe = new byte[1];

                int read = await ReadWithTimeoutAsync(
                    timeoutCt => mContentStream.ReadAsync(
                        probe.AsMemory(0, 1), timeoutCt).AsTask(),
                    ct).ConfigureAwait(false);

                if (read == 0)
                    return;

                throw new InvalidOperationException(
                    "Git LFS download produced more data than expected; expected " +
                    mExpectedLength + " bytes");
            }

            /// <summary>
            /// Stream first, then response. Any bytes left unread are dropped with the connection.
            /// </summary>
            public void Dispose()
            {
                mContentStream.Dispose();
                mResponse.Dispose();
            }

            Reader(
                HttpResponseMessage response,
                Stream contentStream,
                long expectedLength,
                TimeSpan segmentTimeout)
            {
                mResponse = response;
                mContentStream = contentStream;
                mExpectedLength = expectedLength;
                mSegmentTimeout = segmentTimeout;
            }

            /// <summary>
            /// Loops because ReadAsync may return fewer bytes than asked. Example: expected 1000
            /// bytes with a 4096-byte buffer gives reads adding up to 1000, then a 0 read, and 1000
            /// is returned.
            /// </summary>
            async Task<int> FillBufferAsync(byte[] buffer, CancellationToken ct)
            {
                int written = 0;
                int count = buffer.Length;

                while (written < count)
                {
                    int read = await mContentStream.ReadAsync(
                        buffer.AsMemory(written, count - written), ct).ConfigureAwait(false);

                    // End of body: accepted only if the running total equals the expected length.
                    // For example, 600 of 1000 throws EndOfStreamException with "got 600".
                    if (read == 0)
                    {
                        if (mTotalRead == mExpectedLength)
                            return written;

                        throw new EndOfStreamException(
                            "Git LFS download ended mid-body; expected " + mExpectedLength +
                            " bytes, got " + mTotalRead);
                    }

                    mTotalRead += read;

                    // Checked after every read, so an oversized body fails as soon as the total
                    // passes the pointer size.
                    if (mTotalRead > mExpectedLength)
                    {
                        throw new InvalidOperationException(
                            "Git LFS download produced more data than expected; expected " +
                            mExpectedLength + " bytes, got at least " + mTotalRead);
                    }

                    written += read;
                }

                return written;
            }

            /// <summary>
            /// Each call creates its own timer. Only cancellation by that timer, not by ct, becomes
            /// a TimeoutException carrying the progress so far.
            /// </summary>
            async Task<int> ReadWithTimeoutAsync(
                Func<CancellationToken, Task<int>> read,
                CancellationToken ct)
            {
                using CancellationTokenSource timeoutCts =
                    CancellationTokenSource.CreateLinkedTokenSource(ct);

                timeoutCts.CancelAfter(mSegmentTimeout);

                try
                {
                    return await read(timeoutCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException(
                        "Git LFS download did not deliver a segment within " +
                        mSegmentTimeout.TotalSeconds + " seconds; got " + mTotalRead +
                        " of " + mExpectedLength + " bytes", e);
                }
            }

            long mTotalRead;

            readonly HttpResponseMessage mResponse;
            readonly Stream mContentStream;
            readonly long mExpectedLength;
            readonly TimeSpan mSegmentTimeout;
        }

        /// <summary>
        /// Makes at most MAX_VERIFY_ATTEMPTS attempts, retrying only transient errors while ct is
        /// not cancelled. With the default waits it waits 500 ms after the first failure and 1000
        /// ms after the second, and rethrows the third failure.
        /// </summary>
        static async Task VerifyBlobUploadAsync(
            HttpClient httpClient,
            Upload upload,
            TimeSpan requestTimeout,
            int[] retryWaitMsecs,
            CancellationToken ct)
        {
            if (upload.VerifyHref == null)
                return;

            BatchObjectSpec spec = new BatchObjectSpec
            {
                Oid = ToOidHex(upload.Pointer),
                Size = upload.Pointer.Size
            };

            // Counts from 1. The filter stops catching once attempt reaches MAX_VERIFY_ATTEMPTS,
            // so that failure propagates.
            int attempt = 1;

            while (true)
            {
                try
                {
                    await SendVerifyAsync(httpClient, upload, spec, requestTimeout, ct)
                        .ConfigureAwait(false);
                    break;
                }
                catch (Exception e) when (
                    GitLfsTransientError.Is(e) && attempt < MAX_VERIFY_ATTEMPTS &&
                    !ct.IsCancellationRequested)
                {
                    mLog.WarnFormat(
                        "Git LFS verify attempt {0}/{1} failed for {2}, retrying: {3}",
                        attempt,
                        MAX_VERIFY_ATTEMPTS,
                        spec.Oid.Substring(0, 12),
                        e.Message);

                    // The index is clamped to the last entry when there are fewer waits than
                    // attempts, and an empty array means retrying without delay.
                    int delayMs = retryWaitMsecs.Length == 0
                        ? 0
                        : retryWaitMsecs[Math.Min(attempt, retryWaitMsecs.Length) - 1];

                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }

                attempt++;
            }
        }

        /// <summary>
        /// Posts the object's oid and size to the verify href. Any success status counts as
        /// verified.
        /// </summary>
        static async Task SendVerifyAsync(
            HttpClient httpClient,
            Upload upload,
            BatchObjectSpec spec,
            TimeSpan requestTimeout,
            CancellationToken ct)
        {
            using HttpRequestMessage request = new HttpRequestMessage(
                HttpMethod.Post, upload.VerifyHref);

            request.Headers.Accept.ParseAdd(LFS_CONTENT_TYPE);
            request.Content = JsonContent.Create(
                spec,
                new MediaTypeHeaderValue(LFS_CONTENT_TYPE),
                JsonOptions);

            // Applied after the content exists, so a Content-Type asked for by the server replaces
            // the LFS media type set above.
            ApplyActionHeaders(request, upload.VerifyAuthorizationHeaderValue, upload.VerifyHeaders);

            using CancellationTokenSource timeoutCts =
                CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(requestTimeout);

            try
            {
                using HttpResponseMessage response = await httpClient.SendAsync(
                    request, timeoutCts.Token).ConfigureAwait(false);

                // 200 OK, or 202 Accepted when the server still needs to process the object
                response.EnsureSuccessStatusCode();
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                throw BuildRequestTimeoutException(upload.VerifyHref, requestTimeout, e);
            }
        }

        /// <summary>
        /// Applies authorization and the server's action headers to a blob request. Forbidden names
        /// are dropped, Transfer-Encoding accepts only chunked on requests with a body, request
        /// headers replace existing values, and Content-Type is the only content header kept.
        /// </summary>
        static void ApplyActionHeaders(
            HttpRequestMessage request,
            string authorizationHeaderValue,
            Dictionary<string, string> headers)
        {
            // Set first, so an Authorization entry in the server's headers replaces it through
            // TryReplaceHeader.
            if (!string.IsNullOrEmpty(authorizationHeaderValue))
            {
                request.Headers.Authorization =
                    AuthenticationHeaderValue.Parse(authorizationHeaderValue);
            }

            if (headers == null)
                return;

            foreach (KeyValuePair<string, string> header in headers)
            {
                // Names are matched case-insensitively against ForbiddenActionHeaders; a match is
                // logged and never reaches the request.
                if (IsForbiddenActionHeader(header.Key))
                {
                    mLog.WarnFormat(
                        "Ignoring header '{0}' requested by the Git LFS server for a blob transfer",
                        header.Key);
                    continue;
                }

                // Handled apart from the other request headers because it changes how the body is
                // framed.
                if (string.Equals(
                    header.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyTransferEncoding(request, header.Value);
                    continue;
                }

                // Request headers go to Headers (replacing any we set); of the content headers
                // only Content-Type is applied, without validation
                if (TryReplaceHeader(request.Headers, header.Key, header.Value))
                    continue;

                // Reached for names that are not request headers. On a GET without content there
                // is nowhere to put them, so they are dropped without a log.
                if (request.Content == null)
                    continue;

                if (!string.Equals(
                    header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    mLog.WarnFormat(
                        "Ignoring content header '{0}' requested by the Git LFS server for a blob transfer",
                        header.Key);
                    continue;
                }

                // Removed first so the server's value replaces the one set by this client rather
                // than being added next to it.
                request.Content.Headers.Remove(header.Key);
                request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        // Replaces a validated header set by the client by the value the server asked for, instead
        // of keeping both; returns false when the header is not a request header
        static bool TryReplaceHeader(HttpHeaders headers, string name, string value)
        {
            // NonValidated is checked so that values added with or without validation are both
            // found and removed.
            if (headers.NonValidated.Contains(name))
                headers.Remove(name);

            return headers.TryAddWithoutValidation(name, value);
        }

        // Upload streaming content can only be sent chunked, so allow that single
        // Transfer-Encoding value; anything else would corrupt the body
        static void ApplyTransferEncoding(HttpRequestMessage request, string value)
        {
            // A GET has no content, so chunked framing is refused there as well and only logged.
            if (request.Content != null &&
                string.Equals(value.Trim(), "chunked", StringComparison.OrdinalIgnoreCase))
            {
                request.Headers.TransferEncodingChunked = true;
                return;
            }

            mLog.WarnFormat(
                "Ignoring header 'Transfer-Encoding: {0}' requested by the Git LFS server for a blob transfer",
                value);
        }

        /// <summary>
        /// Returns false for three cases: missing oid, an oid that was never requested, or an
        /// object with an error. Each case is logged and leaves the matching result slots null.
        /// </summary>
        static bool TryGetObjectIndexes(
            BatchObject obj,
            Dictionary<string, List<int>> oidToIndexes,
            out List<int> indexes)
        {
            if (obj.Oid == null || !oidToIndexes.TryGetValue(obj.Oid, out indexes))
            {
                mLog.Error(
                    "Can not reconcile returned BatchObject with the original LFS pointer, either the Oid is missing or it is not mapped to a requested pointer");
                indexes = null;
                return false;
            }

            // Indexes is already set here, but callers skip it because the return value is false.
            if (obj.Error != null)
            {
                mLog.ErrorFormat(
                    "BatchObject response for Oid {0} returned error {1}: {2}",
                    obj.Oid,
                    obj.Error.Code,
                    obj.Error.Message ?? "<Null message>");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills uniqueOids in order of first appearance and maps each oid to every pointer index
        /// that carries it. For example, pointers A, B, A give uniqueOids A, B with A at 0 and 2
        /// and B at 1.
        /// </summary>
        static Dictionary<string, List<int>> GroupIndexesByOid(
            IReadOnlyList<GitLfsPointer> pointers,
            List<string> uniqueOids)
        {
            Dictionary<string, List<int>> oidToIndexes =
                new Dictionary<string, List<int>>(pointers.Count);

            for (int i = 0; i < pointers.Count; i++)
            {
                string oid = ToOidHex(pointers[i]);

                if (!oidToIndexes.TryGetValue(oid, out List<int> indexes))
                {
                    indexes = new List<int>(1);
                    oidToIndexes[oid] = indexes;
                    uniqueOids.Add(oid);
                }

                indexes.Add(i);
            }

            return oidToIndexes;
        }

        /// <summary>
        /// Builds the request entries for one slice of unique oids. The size comes from the first
        /// pointer with that oid.
        /// </summary>
        static BatchObjectSpec[] BuildObjectSpecs(
            IReadOnlyList<GitLfsPointer> pointers,
            List<string> uniqueOids,
            int start,
            int count,
            Dictionary<string, List<int>> oidToIndexes)
        {
            BatchObjectSpec[] specs = new BatchObjectSpec[count];

            for (int i = 0; i < count; i++)
            {
                string oid = uniqueOids[start + i];
                GitLfsPointer pointer = pointers[oidToIndexes[oid][0]];

                specs[i] = new BatchObjectSpec
                {
                    Oid = oid,
                    Size = pointer.Size
                };
            }

            return specs;
        }

        /// <summary>
        /// Lowercase hex of the hash. The index dictionary uses the default case-sensitive
        /// comparer, so returned oids match only in this form.
        /// </summary>
        static string ToOidHex(GitLfsPointer pointer)
        {
            return Convert.ToHexString(pointer.Oid.Hash).ToLowerInvariant();
        }

        /// <summary>
        /// Null credentials mean every request goes without Authorization, unless the server's
        /// action headers add one.
        /// </summary>
        static string BuildAuthorizationHeader(GitCredentials? credentials)
        {
            if (credentials == null)
                return null;

            return BuildGitBasicAuth.Build(credentials.Value);
        }

        /// <summary>
        /// Returns the header only when credentials exist and url shares scheme, host and port with
        /// repoUrl; paths are not compared.
        /// </summary>
        static string GetAuthorizationHeaderForUrl(
            string repoUrl,
            string url,
            string authorizationHeader)
        {
            if (authorizationHeader == null)
                return null;

            if (!IsSameServer(repoUrl, url))
                return null;

            return authorizationHeader;
        }

        /// <summary>
        /// Any URL that fails to parse counts as a different server, so credentials are withheld.
        /// URLs are logged through RemoveUrlCredentials.FromHref.
        /// </summary>
        static bool IsSameServer(string repoUrl, string lfsUrl)
        {
            if (!Uri.TryCreate(repoUrl, UriKind.Absolute, out Uri repoUri))
            {
                mLog.DebugFormat(
                    "Repo url cannot be parsed: '{0}'.",
                    RemoveUrlCredentials.FromHref(repoUrl));
                return false;
            }

            if (!Uri.TryCreate(lfsUrl, UriKind.Absolute, out Uri lfsUri))
            {
                mLog.DebugFormat(
                    "LFS url cannot be parsed: '{0}'.",
                    RemoveUrlCredentials.FromHref(lfsUrl));
                return false;
            }

            // Uri.Port reports the scheme's default when none is written, so an https URL without
            // a port and one with 443 match.
            if (string.Equals(repoUri.Scheme, lfsUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(repoUri.Host, lfsUri.Host, StringComparison.OrdinalIgnoreCase) &&
                repoUri.Port == lfsUri.Port)
                return true;

            mLog.DebugFormat(
                "LFS url doesn't match with repo url. '{0}' vs '{1}'",
                RemoveUrlCredentials.FromHref(repoUrl),
                RemoveUrlCredentials.FromHref(lfsUrl));

            return false;
        }

        /// <summary>
        /// A linear case-insensitive scan over the small fixed list.
        /// </summary>
        static bool IsForbiddenActionHeader(string name)
        {
            for (int i = 0; i < ForbiddenActionHeaders.Length; i++)
            {
                if (string.Equals(
                    name,
                    ForbiddenActionHeaders[i],
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the timeout error used for batch, download and verify requests. The URL is passed
        /// through RemoveUrlCredentials.FromHref before it goes into the message.
        /// </summary>
        static TimeoutException BuildRequestTimeoutException(
            string url, TimeSpan timeout, Exception innerException)
        {
            return new TimeoutException(
                "Git LFS request to " + RemoveUrlCredentials.FromHref(url) +
                " did not complete within " + timeout.TotalSeconds + " seconds",
                innerException);
        }

        readonly HttpClient mHttpClient;
        readonly TimeSpan mRequestTimeout;
        readonly TimeSpan mUploadSegmentTimeout;
        readonly TimeSpan mDownloadSegmentTimeout;
        readonly int[] mBatchRetryWaitMsecs;

        /// <summary>
        /// Bounds a single non-streamed request, the wait for download headers, and the wait for
        /// the upload response after the body.
        /// </summary>
        static readonly TimeSpan DEFAULT_REQUEST_TIMEOUT = TimeSpan.FromSeconds(100);
        /// <summary>
        /// Longest allowed gap between accepted upload chunks.
        /// </summary>
        static readonly TimeSpan DEFAULT_UPLOAD_SEGMENT_TIMEOUT = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Longest time allowed to fill one download buffer.
        /// </summary>
        static readonly TimeSpan DEFAULT_DOWNLOAD_SEGMENT_TIMEOUT = TimeSpan.FromSeconds(300);
        /// <summary>
        /// Five retries after the first batch attempt. The same array spaces verify retries.
        /// </summary>
        static readonly int[] DEFAULT_BATCH_RETRY_WAIT_MSECS = { 500, 1000, 2000, 5000, 10000 };

        const string LFS_CONTENT_TYPE = "application/vnd.git-lfs+json";
        const string DOWNLOAD_OPERATION = "download";
        const string UPLOAD_OPERATION = "upload";
        /// <summary>
        /// Maximum number of unique oids per batch request.
        /// </summary>
        const int MAX_BATCH_OBJECTS = 100;
        /// <summary>
        /// Total verify attempts, including the first.
        /// </summary>
        const int MAX_VERIFY_ATTEMPTS = 3;

        /// <summary>
        /// Header names that server-supplied action headers may never set on blob requests. They
        /// are compared case-insensitively and only logged when ignored.
        /// </summary>
        static readonly string[] ForbiddenActionHeaders =
        {
            "Metadata-Flavor",
            "X-Google-Metadata-Request",
            "Metadata",
            "X-aws-ec2-metadata-token",
            "X-aws-ec2-metadata-token-ttl-seconds",
            "Host",
            "Content-Length",
            "Content-Encoding",
            "Content-Range",
            "Trailer",
            "TE",
            "Connection",
            "Keep-Alive",
            "Upgrade",
            "Proxy-Connection",
            "Proxy-Authorization",
            "Expect",
            "Range"
        };

        /// <summary>
        /// Null properties are omitted when writing; reading uses the names set by
        /// JsonPropertyName.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Shared by every instance and by the nested Reader and Writer.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("GitLfs");
    }
}
