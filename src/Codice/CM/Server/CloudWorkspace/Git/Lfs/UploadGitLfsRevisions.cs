/*
 * Uploads the Git LFS objects referenced by pushed revisions to the repository's Git LFS server.
 * The public UploadAsync resolves the LFS endpoint, drops repeated oids and asks the server in one
 * batch which objects still need sending. It then starts one task per such object, all sharing a
 * throttle and a linked cancellation source. Each task runs UploadOneAsync, which re-resolves
 * expiring or rejected transfers, retries transient failures with growing delays and streams the
 * revision's content from the database in TransferAsync. The first failure that is not a
 * cancellation cancels the remaining uploads and is rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Git;
using Codice.CM.Server.Git.Lfs;
using Codice.LogWrapper;
using Codice.Utils.Buffers;

namespace Codice.CM.Server.CloudWorkspace.Git.Lfs
{
    static class UploadGitLfsRevisions
    {
        internal static async Task UploadAsync(
            uint orgId,
            RepId repId,
            IReadOnlyList<PendingLfsUpload> uploads,
            GitLfsClient lfsClient,
            string repoUrl,
            GitCredentials? gitCredentials,
            Throttle throttle,
            FlexibleBufferPool bufferPool,
            SEID user,
            CancellationToken ct)
        {
            // An empty list returns before the endpoint is resolved, so no .lfsconfig read or host
            // check happens.
            if (uploads.Count == 0)
                return;

            // The Git LFS endpoint is resolved once, at the start of the push, from .lfsconfig
            // or else from the repository URL.
            string lfsUrl = ResolveGitLfsUrl.Resolve(orgId, repId, repoUrl, null, user);

            if (string.IsNullOrEmpty(lfsUrl))
                throw new System.InvalidOperationException(
                    $"Cannot determine the Git LFS server for workspace {repId}@{orgId}");

            Stopwatch stopwatch = Stopwatch.StartNew();

            // Uploads are keyed by oid and the first occurrence is kept, so two paths with
            // identical content are sent once and only the first path appears in messages.
            List<PendingLfsUpload> uniqueUploads = RemoveDuplicatedOids(uploads);

            List<GitLfsPointer> pointers = uniqueUploads.Select(u => u.Pointer).ToList();

            // The returned array is matched to pointers by index, so uniqueUploads[i] pairs with
            // resolved[i] in every later loop.
            GitLfsClient.Upload[] resolved = await lfsClient.ResolveBlobUploadsAsync(
                repoUrl, lfsUrl, gitCredentials, pointers, ct).ConfigureAwait(false);

            CheckAllResolved(orgId, repId, uniqueUploads, resolved);

            using CancellationTokenSource uploadsGlobalCts =
                CancellationTokenSource.CreateLinkedTokenSource(ct);

            // Every task shares uploadsGlobalCts, which is linked to ct, so a failure in one task
            // or a cancellation by the caller stops the others.
            var tasks = new List<Task>(uniqueUploads.Count);

            int alreadyPresent = 0;
            long uploadedBytes = 0;

            for (int i = 0; i < uniqueUploads.Count; i++)
            {
                GitLfsClient.Upload upload = resolved[i];

                if (!upload.NeedsTransfer)
                {
                    alreadyPresent++;
                    continue;
                }

                // uploadedBytes adds the pointer sizes of the objects scheduled for transfer, and
                // it is counted before the transfers run.
                uploadedBytes += uniqueUploads[i].Pointer.Size;

                tasks.Add(
                    UploadAsync(
                        orgId,
                        repId,
                        uniqueUploads[i],
                        upload,
                        lfsClient,
                        repoUrl,
                        lfsUrl,
                        gitCredentials,
                        throttle,
                        bufferPool,
                        user,
                        uploadsGlobalCts));
            }

            // Tasks that fail after the shared source is cancelled swallow their exceptions, so
            // WhenAll surfaces the failure that triggered the cancellation rather than the
            // follow-on cancellations.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            // If the caller cancelled, the tasks swallowed their exceptions and WhenAll completed
            // normally, so cancellation is raised here instead of a success being logged.
            ct.ThrowIfCancellationRequested();

            mLog.InfoFormat(
                "Uploaded {0} Git LFS objects ({1} already present, {2} bytes) for {3}@{4} in {5} ms",
                tasks.Count, alreadyPresent, uploadedBytes, repId, orgId, stopwatch.ElapsedMilliseconds);
        }

        static List<PendingLfsUpload> RemoveDuplicatedOids(IReadOnlyList<PendingLfsUpload> uploads)
        {
            var result = new List<PendingLfsUpload>(uploads.Count);
            var seenOids = new HashSet<HashInfo>();

            foreach (PendingLfsUpload upload in uploads)
            {
                if (seenOids.Add(upload.Pointer.Oid))
                    result.Add(upload);
            }

            return result;
        }

        // The subsequent uses rely on one resolved entry per pointer.
        static void CheckAllResolved(
            uint orgId,
            RepId repId,
            List<PendingLfsUpload> uploads,
            GitLfsClient.Upload[] resolved)
        {
            // The unresolved list is allocated only when a null entry appears, and the exception
            // names the Git path of every unresolved upload at once.
            List<string> unresolved = null;
            for (int i = 0; i < uploads.Count; i++)
            {
                if (resolved[i] != null)
                    continue;

                unresolved ??= new List<string>();
                unresolved.Add(uploads[i].GitPath);
            }

            if (unresolved == null)
                return;

            throw new System.InvalidOperationException(
                $"Cannot resolve the Git LFS upload for workspace {repId}@{orgId} of: " +
                $"{string.Join(", ", unresolved)}");
        }

        /// <summary>
        /// Wraps UploadOneAsync for one object. The first catch filter is checked first, so once
        /// any task has cancelled globalUploadCts, later failures end quietly, including those
        /// caused by that cancellation. The first failure is logged unless GitLfsTransientError
        /// classifies it as transient; it then cancels the others and is rethrown.
        /// </summary>
        static async Task UploadAsync(
            uint orgId,
            RepId repId,
            PendingLfsUpload item,
            GitLfsClient.Upload upload,
            GitLfsClient lfsClient,
            string repoUrl,
            string lfsUrl,
            GitCredentials? gitCredentials,
            Throttle throttle,
            FlexibleBufferPool bufferPool,
            SEID user,
            CancellationTokenSource globalUploadCts)
        {
            try
            {
                await UploadOneAsync(
                    orgId,
                    repId,
                    item,
                    upload,
                    lfsClient,
                    repoUrl,
                    lfsUrl,
                    gitCredentials,
                    throttle,
                    bufferPool,
                    user,
                    globalUploadCts.Token).ConfigureAwait(false);
            }
            catch (Exception) when (globalUploadCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                if (!GitLfsTransientError.Is(ex))
                {
                    mLog.ErrorFormat(
                        "Revision {0}@{1}@{2} ({3}) cannot be uploaded to Git LFS. Error: {4}{5}{6}",
                        item.RevId, repId, orgId, item.GitPath,
                        ex.Message, Environment.NewLine, ex.StackTrace);
                }

                globalUploadCts.Cancel();
                throw;
            }
        }

        static async Task UploadOneAsync(
            uint orgId,
            RepId repId,
            PendingLfsUpload item,
            GitLfsClient.Upload upload,
            GitLfsClient lfsClient,
            string repoUrl,
            string lfsUrl,
            GitCredentials? gitCredentials,
            Throttle throttle,
            FlexibleBufferPool bufferPool,
            SEID user,
            CancellationToken ct)
        {
            // The throttle slot is taken outside the try, so Release in the finally runs only
            // after a successful WaitAsync, and a cancelled wait releases nothing.
            await throttle.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                int retry = 0;
                bool bWasRejected = false;
                bool bResolveAgain = false;

                // Each pass first re-resolves the transfer if forced or about to expire, so a
                // retry after a transient error also refreshes a stale href. A 401 or 403 triggers
                // one forced re-resolve, after which bWasRejected stops that filter from catching
                // again. Transient errors are counted separately in retry, which a rejection does
                // not reset.
                while (true)
                {
                    upload = await ResolveAgainIfNeededAsync(
                        orgId,
                        repId,
                        item,
                        upload,
                        lfsClient,
                        repoUrl,
                        lfsUrl,
                        gitCredentials,
                        bResolveAgain,
                        ct).ConfigureAwait(false);
                    bResolveAgain = false;

                    // A re-resolve can report the object as already stored, in which case nothing
                    // is sent.
                    if (!upload.NeedsTransfer)
                    {
                        mLog.InfoFormat(
                            "Revision {0}@{1}@{2} ({3}) is already present in Git LFS",
                            item.RevId, repId, orgId, item.GitPath);
                        return;
                    }

                    try
                    {
                        await TransferAsync(
                            orgId,
                            repId,
                            item,
                            upload,
                            lfsClient,
                            bufferPool,
                            user,
                            ct).ConfigureAwait(false);

                        return;
                    }
                    catch (HttpRequestException ex) when (IsRejection(ex) && !bWasRejected && !ct.IsCancellationRequested)
                    {
                        mLog.WarnFormat(
                            "Revision {0}@{1}@{2} ({3}) upload to Git LFS was rejected with {4}, resolving it again. Error: {5}",
                            item.RevId, repId, orgId, item.GitPath, (int)ex.StatusCode, ex.Message);

                        bWasRejected = true;
                        bResolveAgain = true;
                    }
                    catch (Exception ex) when (GitLfsTransientError.Is(ex) && !ct.IsCancellationRequested)
                    {
                        // With MAX_UPLOAD_RETRIES at 5, the waits are 500, 1000, 2000, 5000 and
                        // 10000 ms (18.5 s in total), and the sixth transient failure is rethrown.
                        if (retry == MAX_UPLOAD_RETRIES)
                        {
                            mLog.ErrorFormat(
                                "Revision {0}@{1}@{2} ({3}) cannot be uploaded to Git LFS after {4} retries. Error: {5}{6}{7}",
                                item.RevId, repId, orgId, item.GitPath, MAX_UPLOAD_RETRIES,
                                ex.Message, Environment.NewLine, ex.StackTrace);

                            throw;
                        }

                        mLog.WarnFormat(
                            "Revision {0}@{1}@{2} ({3}) upload to Git LFS failed, retry {4}/{5} after {6}ms. Error: {7}",
                            item.RevId, repId, orgId, item.GitPath, retry + 1, MAX_UPLOAD_RETRIES,
                            UPLOAD_RETRY_WAIT_MSECS[retry], ex.Message);

                        // Task.Delay observes ct, so a cancellation during the wait throws
                        // OperationCanceledException out of the loop.
                        await Task.Delay(UPLOAD_RETRY_WAIT_MSECS[retry], ct).ConfigureAwait(false);
                        retry++;
                    }
                }
            }
            finally
            {
                throttle.Release();
            }
        }

        // Git LFS verify/upload hrefs are valid for a limited time: re-resolve the transfer
        // just before running it if it is about to expire.
        static async Task<GitLfsClient.Upload> ResolveAgainIfNeededAsync(
            uint orgId,
            RepId repId,
            PendingLfsUpload item,
            GitLfsClient.Upload upload,
            GitLfsClient lfsClient,
            string repoUrl,
            string lfsUrl,
            GitCredentials? gitCredentials,
            bool bForceResolve,
            CancellationToken ct)
        {
            // Without force, the current upload is kept unless it expires within
            // HREF_EXPIRATION_MARGIN of now. A forced call always asks the server again, for this
            // single pointer only.
            if (!bForceResolve &&
                !upload.ExpiresWithin(DateTimeOffset.UtcNow, HREF_EXPIRATION_MARGIN))
                return upload;

            if (!bForceResolve)
            {
                mLog.DebugFormat(
                    "The Git LFS upload of revision {0}@{1}@{2} ({3}) expires at {4:o}, resolving it again",
                    item.RevId, repId, orgId, item.GitPath, upload.ExpiresAt);
            }

            GitLfsClient.Upload[] resolved = await lfsClient.ResolveBlobUploadsAsync(
                repoUrl, lfsUrl, gitCredentials, new[] { item.Pointer }, ct).ConfigureAwait(false);

            if (resolved[0] == null)
                throw new System.InvalidOperationException(
                    $"Cannot resolve the Git LFS upload for workspace {repId}@{orgId} of: {item.GitPath}");

            return resolved[0];
        }

        /// <summary>
        /// Streams the revision's stored content to the LFS writer segment by segment, with at most
        /// one write in flight. Each pass reads the next segment synchronously, then waits for the
        /// previous write before starting the next one, so reading overlaps with one pending write.
        /// Empty segments start no write. The writer is completed only after the last write has
        /// finished, and it is disposed on every path.
        /// </summary>
        static async Task TransferAsync(
            uint orgId,
            RepId repId,
            PendingLfsUpload item,
            GitLfsClient.Upload upload,
            GitLfsClient lfsClient,
            FlexibleBufferPool bufferPool,
            SEID user,
            CancellationToken ct)
        {
            GitLfsClient.Writer writer = lfsClient.StartBlobUpload(upload, ct);

            Task pendingWrite = Task.CompletedTask;

            try
            {
                using (DataFromDB.SegmentReader reader = DataFromDB.SegmentReader.Open(
                    orgId, repId, item.RevId, item.Pointer.Size, bufferPool))
                {
                    bool bLast = false;
                    while (!bLast)
                    {
                        ct.ThrowIfCancellationRequested();

                        // Pipeline: read the next DB segment while the previous write drains.
                        ReadOnlyMemory<byte> data = reader.ReadNext(user, out bLast);

                        await pendingWrite.ConfigureAwait(false);
                        pendingWrite = data.Length > 0
                            ? writer.WriteNextAsync(data, ct)
                            : Task.CompletedTask;
                    }
                }

                await pendingWrite.ConfigureAwait(false);
                await writer.CompleteAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                writer.Dispose();

                // Observe a write that may still be in flight so its failure is not left unobserved.
                await ObserveAsync(pendingWrite).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A 401 or 403 is treated as a rejected href that triggers a re-resolve; other status
        /// codes go through the transient-error check instead.
        /// </summary>
        static bool IsRejection(HttpRequestException ex) =>
            ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

        /// <summary>
        /// Awaits the task only to observe its outcome. Any exception is discarded because the
        /// caller is already leaving with its own result or exception.
        /// </summary>
        static async Task ObserveAsync(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        static readonly TimeSpan HREF_EXPIRATION_MARGIN = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Indexed by the retry count from 0 to MAX_UPLOAD_RETRIES - 1, so it must hold at least
        /// MAX_UPLOAD_RETRIES entries.
        /// </summary>
        static readonly int[] UPLOAD_RETRY_WAIT_MSECS = { 500, 1000, 2000, 5000, 10000 };
        const int MAX_UPLOAD_RETRIES = 5;

        static readonly ILog mLog = LogManager.GetLogger("GitWorkspace");
    }
}
