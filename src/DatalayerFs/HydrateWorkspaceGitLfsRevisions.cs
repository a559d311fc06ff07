/*
 * Copies the Git LFS objects behind workspace revisions into the blob store as compressed segments
 * of up to 4 MiB. It blocks each caller until the segments it asked for are saved. Hydrate narrows
 * the requested (revision, segment) pairs to revisions still in the LFS index and claims the ones
 * no other caller is hydrating. It then resolves their download URLs in one batch and starts one
 * background migration per revision. Migrations and waiters share mInFlightRevisions,
 * mCompletedSegments and the error maps under mLock, and Monitor.PulseAll wakes the waiters after
 * each change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server.Git;
using Codice.CM.Server.Git.Lfs;
using Codice.CM.Server.CloudWorkspace.Git.Lfs;
using Codice.CM.Server.VcsAccess;
using Codice.LogWrapper;
using Codice.Utils;
using Codice.Utils.Buffers;

using DatalayerFs.Serializers;
using DatalayerFs.Serializers.Workspaces.GitConnection;
using DatalayerFs.DataQueries;
using DatalayerFs.Caches;

namespace DatalayerFs
{
    // Hydrates Git LFS revisions of a cloud workspace from the GitLfsClient.
    // It migrates the Git LFS oids into the cloud storage, generating a
    // segmented DataBlob representation. There are several key aspects:
    //
    // - The implementation must ensure no objects are returned to the client
    //   until every requested LFS segment has been hydrated and stored into
    //   Cloud Storage (segment by segment).
    // - Throttle the transfers in order to avoid OOM
    // - Stream each LFS oid to avoid the large-object heap (>85KB) that
    //   negatively affects memory use, particularly in server scenarios.
    // - Reuse buffers when possible to avoid being in the large-object heap
    //   at the same time.
    internal class HydrateWorkspaceGitLfsRevisions
    {
        /// <summary>
        /// failedHydrationRetryDelay is how long a failed revision keeps returning its stored error
        /// before a new call may start it again. downloadRetryWaitMsecs is indexed by retry count,
        /// so it needs at least MAX_DOWNLOAD_RETRIES entries, as DOWNLOAD_RETRY_WAIT_MSECS has.
        /// </summary>
        internal HydrateWorkspaceGitLfsRevisions(
            GitLfsClient gitLfsClient,
            Func<uint, RepId, GitConnectionInfo, GitCredentials> getGitCredentials,
            GetWorkspaceGitLfsRevisionsCache getGitLfsRevisionsCache,
            Func<RevisionIndexCache> getRevisionIndexCache,
            Func<IBlobStore> getBlobStore,
            StorageFiles storageFiles,
            Codice.CM.Server.Throttle throttle,
            FlexibleBufferPool bufferPool,
            TimeSpan failedHydrationRetryDelay,
            int[] downloadRetryWaitMsecs)
        {
            mGitLfsClient = gitLfsClient;
            mGetGitCredentials = getGitCredentials;
            mGetGitLfsRevisionsCache = getGitLfsRevisionsCache;
            mGetRevisionIndexCache = getRevisionIndexCache;
            mGetBlobStore = getBlobStore;
            mStorageFiles = storageFiles;
            mThrottle = throttle;
            mBufferPool = bufferPool;
            mFailedHydrationRetryDelay = failedHydrationRetryDelay;
            mDownloadRetryWaitMsecs = downloadRetryWaitMsecs;
        }

        // Hydrates the specified nodes. This method blocks until the Git LFS
        // are migrated to cloud storage.
        internal void Hydrate(
            uint orgId,
            RepId repId,
            IList<DataRequest> dataRequests,
            Codice.CM.Common.SEID user)
        {
            WorkspaceGitLfsRevisionsCache.RepositoryIndex lfsIndex = mGetGitLfsRevisionsCache.GetRepositoryCache(orgId, repId);

            // A missing or empty index means the repository has no pending LFS revisions, so every
            // request is served as is.
            if (lfsIndex == null || lfsIndex.IsEmpty())
            {
                return;
            }

            // The set drops revisions that appear once per requested segment, so each revision is
            // intersected and registered only once.
            HashSet<int> candidateRevIds = new HashSet<int>();

            foreach (DataRequest dr in dataRequests)
            {
                candidateRevIds.Add((int)dr.objId);
            }

            // Only revisions still listed in the index need hydration; a revision leaves the index
            // once its migration finishes.
            HashSet<int> lfsRevIds = lfsIndex.IntersectWith(candidateRevIds);

            if (lfsRevIds.Count == 0)
            {
                return;
            }

            // A segment is an 4Mb chunk of an oid. Filter the (rev, segment) pairs
            // that affect any LFS revision: only those need to be waited for once
            // they have been hydrated, the rest should just be returned.
            List<(int revId, ulong segment)> neededSegments = new List<(int revId, ulong segment)>();

            // Example: requests (7,0), (7,1) and (9,0), with only revision 7 in the index, yield
            // neededSegments [(7,0), (7,1)].
            foreach (DataRequest dr in dataRequests)
            {
                int id = (int)dr.objId;

                if (lfsRevIds.Contains(id))
                {
                    neededSegments.Add((id, dr.segment));
                }
            }

            if (neededSegments.Count == 0)
            {
                return;
            }

            // Revisions already being hydrated by another caller, or still inside their retry
            // delay, are left out here, but their segments are still waited for below.
            List<int> revIdsToStartHydration = RegisterInFlightRevisions(orgId, repId, lfsRevIds);

            if (revIdsToStartHydration.Count > 0)
            {
                try
                {
                    LaunchDownloadsForRepository(orgId, repId, revIdsToStartHydration, lfsIndex, user);
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "Error launching hydration for repository {0}@{1}: {2}",
                        repId,
                        orgId,
                        ex.Message);

                    // Recording the exception for every revision this call claimed, and freeing
                    // them, makes every waiter on them fail with it instead of timing out. The
                    // error time also starts the retry delay.
                    lock (mLock)
                    {
                        foreach (int id in revIdsToStartHydration)
                        {
                            HydrationRequest revKey = new HydrationRequest(orgId, repId, id);
                            mRevisionErrors[revKey] = ex;
                            mRevisionErrorTimes[revKey] = DateTime.UtcNow;
                            mInFlightRevisions.Remove(revKey);
                        }

                        Monitor.PulseAll(mLock);
                    }
                }
            }

            // This runs even when nothing was started here, because revisions claimed by other
            // callers still need their segments waited for.
            WaitForSegmentsCompletion(orgId, repId, neededSegments);
        }

        // Unblocks calling threads waiting for hydration that will never complete.
        // Must be called before shutting down the GitLfsClient.
        internal void Stop()
        {
            // Cancelling the shared token aborts downloads and retry delays. The pulse then wakes
            // every waiter, so each sees the cancellation and throws OperationCanceledException.
            mStopCts.Cancel();

            lock (mLock)
            {
                Monitor.PulseAll(mLock);
            }
        }

        /// <summary>
        /// Claims, under the lock, the revisions this call must start, and returns them. Adding to
        /// mInFlightRevisions fails for a revision another call already claimed, so each revision
        /// is started by one caller at a time. For a newly claimed revision, the errors and
        /// completed segments of an earlier attempt are cleared so waiters don't act on them.
        /// </summary>
        List<int> RegisterInFlightRevisions(uint orgId, RepId repId, HashSet<int> lfsRevIds)
        {
            List<int> revIdsToStartHydration = new List<int>();

            lock (mLock)
            {
                foreach (int revId in lfsRevIds)
                {
                    HydrationRequest revKey = new HydrationRequest(orgId, repId, revId);

                    // A revision that failed within mFailedHydrationRetryDelay is not restarted;
                    // its stored error is what the waiters will throw.
                    if (IsWaitingToRetry(revKey))
                    {
                        continue;
                    }

                    if (mInFlightRevisions.Add(revKey))
                    {
                        mRevisionErrors.Remove(revKey);
                        mRevisionErrorTimes.Remove(revKey);
                        mCompletedSegments.Remove(revKey);
                        revIdsToStartHydration.Add(revId);
                    }
                }
            }

            return revIdsToStartHydration;
        }

        // Returns true if this rev failed recently and the retry delay has not expired.
        bool IsWaitingToRetry(HydrationRequest revKey)
        {
            // Example: with a 30 s delay, a failure 10 s ago still blocks a restart, while one 31
            // s ago does not.
            if (!mRevisionErrorTimes.TryGetValue(revKey, out DateTime errorTime))
            {
                return false;
            }

            return (DateTime.UtcNow - errorTime) < mFailedHydrationRetryDelay;
        }

        // Waits until every requested segment of every in-flight rev has been
        // hydrated and stored into Cloud Storage. Reacts to per-segment
        // completion, hydration failures, or timeout.
        void WaitForSegmentsCompletion(
            uint orgId,
            RepId repId,
            List<(int revId, ulong segment)> neededSegments)
        {
            // The whole method runs under mLock. Monitor.Wait releases the lock while sleeping and
            // retakes it before the next check, so no state change between checks goes unseen.
            lock (mLock)
            {
                // The deadline is set once, so the 5-minute limit covers the whole wait for all
                // segments, not each segment separately.
                DateTime perSegmentTimeout = DateTime.UtcNow + HYDRATION_WAIT_TIMEOUT;

                while (true)
                {
                    if (mStopCts.IsCancellationRequested)
                    {
                        throw new OperationCanceledException();
                    }

                    bool allSegmentsCompleted = true;
                    Exception failureException = null;
                    int failureRevId = 0;

                    foreach ((int revId, ulong segment) in neededSegments)
                    {
                        HydrationRequest revKey = new HydrationRequest(
                            orgId,
                            repId,
                            revId);

                        if (IsSegmentCompleted(revKey, segment))
                        {
                            continue;
                        }

                        // A revision that is neither in flight nor failed has finished, and its
                        // completed-segment set was removed then, so its segments count as done.
                        if (!mInFlightRevisions.Contains(revKey)
                            && !mRevisionErrors.ContainsKey(revKey))
                        {
                            continue;
                        }

                        // The first failed revision found ends the scan; its exception is rethrown
                        // below with its original stack trace.
                        if (mRevisionErrors.TryGetValue(revKey, out Exception failure))
                        {
                            failureException = failure;
                            failureRevId = revId;
                            break;
                        }

                        allSegmentsCompleted = false;
                    }

                    if (failureException != null)
                    {
                        mLog.ErrorFormat(
                            "Hydration of revision {0}@{1}@{2} failed: {3}",
                            failureRevId,
                            repId,
                            orgId,
                            failureException.Message);

                        ExceptionDispatchInfo.Capture(failureException).Throw();
                    }

                    if (allSegmentsCompleted)
                    {
                        return;
                    }

                    TimeSpan remainingTimeout = perSegmentTimeout - DateTime.UtcNow;

                    // Not every segment completed within HYDRATION_WAIT_TIMEOUT.
                    if (remainingTimeout <= TimeSpan.Zero)
                    {
                        // If every pending segment settled right at the deadline, nothing is
                        // thrown and the call returns normally.
                        ThrowTimeoutForFirstPendingSegment(
                            orgId,
                            repId,
                            neededSegments);

                        return;
                    }

                    // Any PulseAll wakes this early: a segment signal, a completion, a failure or
                    // Stop. Otherwise it wakes when the remaining time runs out, and the next pass
                    // takes the timeout branch.
                    Monitor.Wait(mLock, remainingTimeout);
                }
            }
        }

        /// <summary>
        /// Repeats the pending check of WaitForSegmentsCompletion and throws a TimeoutException
        /// naming the first segment still pending. It throws nothing if no segment is pending.
        /// </summary>
        void ThrowTimeoutForFirstPendingSegment(
            uint orgId,
            RepId repId,
            List<(int revId, ulong segment)> neededSegments)
        {
            foreach ((int revId, ulong segment) in neededSegments)
            {
                HydrationRequest revKey = new HydrationRequest(orgId, repId, revId);

                if (IsSegmentCompleted(revKey, segment))
                {
                    continue;
                }

                if (mInFlightRevisions.Contains(revKey)
                    || mRevisionErrors.ContainsKey(revKey))
                {
                    throw new TimeoutException(
                        string.Format(
                            "Segment {0} of revision {1}@{2}@{3} was not hydrated within {4}s timeout",
                            segment,
                            revId,
                            repId,
                            orgId,
                            (int)HYDRATION_WAIT_TIMEOUT.TotalSeconds));
                }
            }
        }

        /// <summary>
        /// Resolves the connection, the LFS server URL and the credentials, then reads the revision
        /// rows and asks the server for all download URLs in one call. It then starts one
        /// background migration per revision. Any exception before the per-revision loop reaches
        /// Hydrate, which fails every claimed revision with it.
        /// </summary>
        void LaunchDownloadsForRepository(
            uint orgId,
            RepId repId,
            List<int> revIds,
            WorkspaceGitLfsRevisionsCache.RepositoryIndex lfsIndex,
            Codice.CM.Common.SEID user)
        {
            // The lfsIndex still contains these revIds: a rev leaves it only once its
            // pointer file has been removed. So an entry is still stored at download time.
            GitConnectionInfo connInfo = WorkspaceQueryFactory
                .Get()
                .GetGitConnection(orgId, repId);

            if (connInfo == null)
            {
                throw new InvalidOperationException(
                    $"Git connection info not found for {repId}@{orgId}");
            }

            string lfsUrl = ResolveGitLfsUrl.Resolve(
                orgId,
                repId,
                connInfo.RepositoryUrl,
                lfsIndex.ContainsRevision,
                user);

            if (string.IsNullOrEmpty(lfsUrl))
            {
                throw new InvalidOperationException(
                    $"Cannot determine the Git LFS server for workspace" +
                    $" {repId}@{orgId}");
            }

            GitCredentials? credentials;

            // accessId == Guid.Empty means the credentials are stored in the connection info.
            if (connInfo.AccessId == Guid.Empty)
            {
                credentials = BuildStoredGitCredentials(connInfo);
            }
            else
            {
                credentials = mGetGitCredentials(orgId, repId, connInfo);
            }

            // Each returned row is mapped to an LFS pointer in the same order, which the download
            // loop relies on.
            RevisionRow[] revisionRows = RevisionQuery.GetRevisions(
                orgId,
                repId,
                new HashSet<int>(revIds),
                mStorageFiles,
                mGetRevisionIndexCache());

            List<GitLfsPointer> pointers = new List<GitLfsPointer>(revisionRows.Length);

            // Only SHA-256 pointers pass RevisionRowToPointer; any other algorithm throws and so
            // fails all claimed revisions.
            for (int i = 0; i < revisionRows.Length; i++)
            {
                pointers.Add(RevisionRowToPointer(ref revisionRows[i]));
            }

            // One request for all the pointers of the repository.
            GitLfsClient.Download[] downloads = mGitLfsClient
                .ResolveBlobDownloadsAsync(
                    connInfo.RepositoryUrl,
                    lfsUrl,
                    credentials,
                    pointers,
                    mStopCts.Token)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            // downloads[i] belongs to pointers[i], which was built from revisionRows[i], so the
            // index pairs each download with its revision id.
            for (int i = 0; i < revisionRows.Length; i++)
            {
                int revId = revisionRows[i].Id;
                HydrationRequest revKey = new HydrationRequest(orgId, repId, revId);

                // A null entry fails only that revision; the other revisions still start.
                if (downloads[i] == null)
                {
                    mLog.WarnFormat(
                        "Cannot resolve Git LFS download URL for revision {0}@{1}@{2}",
                        revId, repId, orgId);

                    lock (mLock)
                    {
                        mRevisionErrors[revKey] = new InvalidOperationException(
                            $"Cannot resolve Git LFS download URL for revision" +
                            $" {revId}@{repId}@{orgId}");

                        mRevisionErrorTimes[revKey] = DateTime.UtcNow;
                        mInFlightRevisions.Remove(revKey);
                        Monitor.PulseAll(mLock);
                    }

                    continue;
                }

                // The returned task isn't awaited, so each migration continues in the background.
                // Hydrate learns of its progress only through the shared state and the pulses.
                DownloadRevision(orgId, repId, revId, downloads[i], lfsIndex);
            }
        }

        // Reads a Git LFS oid, hashes the content, and re-chunks it into segments
        // that are persisted via IBlobStore.SaveFilesData.
        async Task DownloadRevision(
            uint orgId,
            RepId repId,
            int revId,
            GitLfsClient.Download download,
            WorkspaceGitLfsRevisionsCache.RepositoryIndex lfsIndex)
        {
            HydrationRequest revKey = new HydrationRequest(orgId, repId, revId);

            try
            {
                // Segment completions are published as they are saved, so waiters can return
                // before the whole object is done. If an attempt fails after writing, the segments
                // it published are cleared before the retry.
                await MigrateRevisionBlob(
                    orgId,
                    repId,
                    revId,
                    download,
                    mGitLfsClient,
                    mGetBlobStore(),
                    mThrottle,
                    mBufferPool,
                    mDownloadRetryWaitMsecs,
                    (segment) =>
                    {
                        SignalSegmentCompleted(revKey, segment);
                    },
                    () => ClearCompletedSegments(revKey),
                    mStopCts.Token).ConfigureAwait(false);

                // Once every segment is saved, the revision is dropped from the persisted LFS
                // revisions file and from the in-memory index, so later Hydrate calls no longer
                // treat it as pending.
                GitLfsRevisionWriter.Remove(
                    new HashSet<int> { revId },
                    mStorageFiles.GetWorkspaceGitLfsRevisionsFile(orgId, repId));

                lfsIndex.Remove(revId);

                lock (mLock)
                {
                    // Removing the completed segments together with the in-flight mark makes
                    // waiters treat the revision as finished under the
                    // neither-in-flight-nor-failed rule.
                    mCompletedSegments.Remove(revKey);
                    mInFlightRevisions.Remove(revKey);
                    Monitor.PulseAll(mLock);
                }

                mLog.DebugFormat(
                    "Revision {0}@{1}@{2} hydrated successfully",
                    revId,
                    repId,
                    orgId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error hydrating revision {0}@{1}@{2}: {3}{4}{5}",
                    revId,
                    repId,
                    orgId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                lock (mLock)
                {
                    // Storing the error with its time fails the current waiters and starts the
                    // retry delay for later calls.
                    mRevisionErrors[revKey] = ex;
                    mRevisionErrorTimes[revKey] = DateTime.UtcNow;
                    mInFlightRevisions.Remove(revKey);
                    Monitor.PulseAll(mLock);
                }
            }
        }

        void SignalSegmentCompleted(HydrationRequest revKey, ulong segment)
        {
            // Records one saved segment and wakes every waiter, since any of them may be waiting
            // on that segment.
            lock (mLock)
            {
                if (!mCompletedSegments.TryGetValue(revKey, out HashSet<ulong> segments))
                {
                    segments = new HashSet<ulong>();
                    mCompletedSegments[revKey] = segments;
                }

                segments.Add(segment);
                Monitor.PulseAll(mLock);
            }
        }

        void ClearCompletedSegments(HydrationRequest revKey)
        {
            // Runs when an attempt that already saved segments fails, so waiters stop counting
            // segments that are about to be removed.
            lock (mLock)
            {
                mCompletedSegments.Remove(revKey);
            }
        }

        bool IsSegmentCompleted(HydrationRequest revKey, ulong segment)
        {
            // Callers already hold mLock; this reads the shared dictionaries without locking.
            return mCompletedSegments.TryGetValue(revKey, out HashSet<ulong> segments)
                && segments.Contains(segment);
        }

        // Downloads one LFS object and saves it into the repository blob store. We
        // read with the GitLfsClient.StartBlobDownloadAsync API (chunked streaming)
        // and verify its SHA256.
        static async Task MigrateRevisionBlob(
            uint orgId,
            RepId repId,
            int revId,
            GitLfsClient.Download download,
            GitLfsClient lfsClient,
            IBlobStore blobStore,
            Codice.CM.Server.Throttle throttle,
            FlexibleBufferPool bufferPool,
            int[] downloadRetryWaitMsecs,
            Action<ulong> onSegmentSaved,
            Action onSavedSegmentsDiscarded,
            CancellationToken ct)
        {
            // A throttle slot is held for the whole download, including retries and their delays,
            // and is released in the finally. This bounds how many objects are being transferred
            // at once.
            await throttle.WaitAsync(ct).ConfigureAwait(false);

            try
            {
                GitLfsPointer objInfo = download.Pointer;
                long objSize = objInfo.Size;

                // Failed attempts 0 to 4 each pick their wait from downloadRetryWaitMsecs, and
                // reaching MAX_DOWNLOAD_RETRIES rethrows, so an object gets at most six attempts.
                int retry = 0;

                while (true)
                {
                    // pendingWrite holds the save of the previous segment, so reading the next
                    // segment overlaps with it. bWroteSegments tells the catch whether any stored
                    // segment must be removed.
                    Task pendingWrite = Task.CompletedTask;
                    bool bWroteSegments = false;

                    try
                    {
                        using GitLfsClient.Reader reader = await lfsClient
                            .StartBlobDownloadAsync(download, ct)
                            .ConfigureAwait(false);

                        using IncrementalHash contentHash = IncrementalHash.CreateHash(
                            HashAlgorithmName.SHA256);

                        // Each attempt restarts at segment 0 with a fresh reader and a fresh hash.
                        long remaining = objSize;
                        ulong segment = 0;
                        // Compression starts as ZLib and switches to None for the rest of the
                        // object once a segment fails to compress.
                        EnumCompressionType compressionType = EnumCompressionType.ZLib;

                        while (remaining > 0)
                        {
                            ct.ThrowIfCancellationRequested();

                            // Example: a 10 MiB object reads 4 MiB, 4 MiB and then 2 MiB, giving
                            // segments 0, 1 and 2, and only segment 2 is marked last.
                            int chunk = (int)Math.Min(MAX_SEGMENT_SIZE, remaining);
                            // Segment buffers come from the pool instead of fresh
                            // large-object-heap allocations. Ownership passes to the write once
                            // the segment is queued.
                            byte[] buffer = bufferPool.TakeBufferUsingConfiguredWaitTime(
                                chunk);

                            try
                            {
                                chunk = await reader.ReadNextAsync(
                                        buffer,
                                        ct)
                                    .ConfigureAwait(false);

                                remaining -= chunk;

                                // Every segment except the last must be a full 4 MiB; a short read
                                // before the end fails the attempt.
                                if (remaining > 0 && chunk != MAX_SEGMENT_SIZE)
                                {
                                    ThrowIncompleteSegment(chunk, segment);
                                }

                                contentHash.AppendData(buffer, 0, chunk);

                                // The hash is checked before the last segment is written. A
                                // mismatch throws, never saves that segment, and makes the catch
                                // discard the earlier ones.
                                if (remaining == 0)
                                {
                                    await reader.EnsureEndOfStreamAsync(
                                        ct).ConfigureAwait(false);

                                    ThrowIfContentDoesNotMatch(
                                        contentHash,
                                        objInfo);
                                }

                                // TryCompressUsingBufferPool may replace buffer and chunk with the
                                // compressed data. When it fails, this segment and the later ones
                                // are stored uncompressed.
                                if (compressionType == EnumCompressionType.ZLib
                                    && !Codice.CM.Common.Compression
                                        .TryCompressUsingBufferPool(
                                            EnumCompressionType.ZLib,
                                            ref buffer,
                                            ref chunk,
                                            bufferPool))
                                {
                                    compressionType = EnumCompressionType.None;
                                }

                                ct.ThrowIfCancellationRequested();

                                // Wait for the previous chunk write to finish before
                                // issuing a new one. This serializes access to the
                                // segment file and propagates any exception.
                                await pendingWrite.ConfigureAwait(false);

                                // Segment n-1 is reported only after its write has finished, so a
                                // waiter never sees a segment before it is in the blob store.
                                if (segment > 0)
                                {
                                    onSegmentSaved(segment - 1);
                                }

                                ct.ThrowIfCancellationRequested();

                                // The segment number and the last flag are stored with the data,
                                // and FIdObject carries the revision id.
                                var datas = new List<ObjectData>(1)
                                {
                                    BuildObjectData(
                                        revId,
                                        buffer,
                                        chunk,
                                        segment,
                                        remaining == 0,
                                        (short)compressionType)
                                };

                                // Clearing the local reference hands the buffer to FlushAsync,
                                // which returns it to the pool; the finally then skips it.
                                buffer = null;
                                bWroteSegments = true;

                                pendingWrite = FlushAsync(
                                    orgId,
                                    repId,
                                    datas,
                                    blobStore,
                                    bufferPool);
                            }
                            finally
                            {
                                // A buffer is still held here only when something threw before its
                                // segment was queued.
                                if (buffer != null)
                                {
                                    bufferPool.ReturnBuffer(buffer);
                                }
                            }

                            segment++;
                        }

                        // Surface any last write exception before reporting success.
                        await pendingWrite.ConfigureAwait(false);

                        // The last segment is reported after the final write completes. A
                        // zero-size object writes and reports no segment.
                        if (segment > 0)
                        {
                            onSegmentSaved(segment - 1);
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Waiting for the in-flight write before removal keeps it from saving
                            // a segment after the stored segments are deleted.
                            await pendingWrite.ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            // The pending write has settled; its error is either ex itself or
                            // secondary to it, so ex decides what happens next.
                        }

                        // Segments saved by this attempt are unpublished first and then removed,
                        // so a retry or a later hydration starts with nothing stored.
                        if (bWroteSegments)
                        {
                            onSavedSegmentsDiscarded();
                            RemoveStoredSegments(orgId, repId, revId, blobStore);
                        }

                        // Only errors that GitLfsTransientError accepts are retried. Any other
                        // error propagates to DownloadRevision, which records it for the waiters.
                        if (!GitLfsTransientError.Is(ex))
                        {
                            throw;
                        }

                        if (retry == MAX_DOWNLOAD_RETRIES)
                        {
                            mLog.ErrorFormat(
                                "Revision {0}@{1}@{2} cannot be downloaded from " +
                                "Git LFS after {3} retries. Error: {4}{5}{6}",
                                revId, repId, orgId, MAX_DOWNLOAD_RETRIES, ex.Message,
                                Environment.NewLine, ex.StackTrace);
                            throw;
                        }

                        mLog.WarnFormat(
                            "Revision {0}@{1}@{2} download from Git LFS failed, " +
                            "retry {3}/{4} after {5}ms. Error: {6}",
                            revId, repId, orgId, retry + 1, MAX_DOWNLOAD_RETRIES,
                            downloadRetryWaitMsecs[retry], ex.Message);

                        // A cancellation during the delay throws out of the catch and ends the
                        // migration.
                        await Task.Delay(
                            downloadRetryWaitMsecs[retry],
                            ct)
                            .ConfigureAwait(false);

                        retry += 1;
                    }
                }
            }
            finally
            {
                throttle.Release();
            }
        }

        /// <summary>
        /// Removal failures are only logged, so the error that triggered the removal still decides
        /// what happens next.
        /// </summary>
        static void RemoveStoredSegments(
            uint orgId,
            RepId repId,
            int revId,
            IBlobStore blobStore)
        {
            try
            {
                blobStore.RemoveFilesDataImmediately(
                    orgId,
                    repId,
                    new List<long> { revId });
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot remove the stored segments of revision {0}@{1}@{2}: {3}",
                    revId,
                    repId,
                    orgId,
                    ex.Message);
            }
        }

        static ObjectData BuildObjectData(
            long revId,
            byte[] data,
            int dataLen,
            ulong segment,
            bool bLast,
            short compressionType)
        {
            // Data and DataLen are set separately because the segment's bytes are the first
            // dataLen bytes of the pooled buffer.
            return new ObjectData
            {
                Data = data,
                DataLen = dataLen,
                CompressionType = compressionType,
                DataType = RevisionDataType.DataInDB,
                FIdObject = revId,
                Segment = segment,
                bLast = bLast
            };
        }

        static void ThrowIfContentDoesNotMatch(
            IncrementalHash contentHash,
            GitLfsPointer objInfo)
        {
            // GetHashAndReset finishes the SHA-256 over every appended segment, which is then
            // compared with the oid from the LFS pointer.
            byte[] hash = contentHash.GetHashAndReset();
            ReadOnlySpan<byte> expectedHash = objInfo.Oid.Hash;

            if (hash.AsSpan().SequenceEqual(expectedHash))
            {
                return;
            }

            throw new InvalidOperationException(
                $"Git LFS content does not match the expected oid {Convert.ToHexString(objInfo.Oid.Hash).ToLowerInvariant()}");
        }

        static void ThrowIncompleteSegment(int chunk, ulong segment)
        {
            throw new InvalidOperationException(
                $"Git LFS download returned {chunk} bytes for segment {segment};" +
                $" expected {MAX_SEGMENT_SIZE}");
        }

        static async Task FlushAsync(
            uint orgId,
            RepId repId,
            List<ObjectData> datas,
            IBlobStore blobStore,
            FlexibleBufferPool bufferPool)
        {
            try
            {
                // SaveFilesData is synchronous, so it runs on the thread pool while the caller
                // reads the next segment. The buffers return to the pool whether the save succeeds
                // or throws.
                await Task.Run(
                        () =>
                        {
                            blobStore.SaveFilesData(orgId, repId, datas);
                        })
                    .ConfigureAwait(false);
            }
            finally
            {
                ReturnBuffersInBatch(datas, bufferPool);
            }
        }

        static void ReturnBuffersInBatch(List<ObjectData> datas, FlexibleBufferPool bufferPool)
        {
            for (int i = 0; i < datas.Count; i++)
            {
                // Only entries holding data give a buffer back to the pool.
                if (datas[i].DataLen > 0)
                {
                    bufferPool.ReturnBuffer(datas[i].Data);
                }
            }
        }

        static GitCredentials? BuildStoredGitCredentials(GitConnectionInfo connInfo)
        {
            // When no token is stored, null credentials are passed to the LFS client.
            if (string.IsNullOrEmpty(connInfo.Token))
            {
                return null;
            }

            return new GitCredentials(
                GetGitTokenUser.ForRepositoryUrl(connInfo.RepositoryUrl),
                connInfo.Token);
        }

        static GitLfsPointer RevisionRowToPointer(ref RevisionRow row)
        {
            // Only SHA-256 pointers are accepted; the 32 passed to GetHash is the SHA-256 digest
            // length in bytes.
            HashAlgorithmType hashAlgorithm = (HashAlgorithmType)row.HashAlgorithm;

            if (hashAlgorithm != HashAlgorithmType.Sha256)
            {
                throw new InvalidOperationException(
                    "Git LFS pointer is not using expected hashing algorithm");
            }

            return new GitLfsPointer(
                new HashInfo(
                    hashAlgorithm,
                    RevisionRow.GetHash(ref row, 32)),
                row.Size);
        }

        /// <summary>
        /// Identifies one revision of one repository in one organization. As a record struct it
        /// compares by value, so it works as a set and dictionary key.
        /// </summary>
        readonly record struct HydrationRequest(uint OrgId, RepId RepId, int RevId);

        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes per segment.
        /// </summary>
        const int MAX_SEGMENT_SIZE = 4 * 1024 * 1024;
        const int MAX_DOWNLOAD_RETRIES = 5;
        internal static readonly int[] DOWNLOAD_RETRY_WAIT_MSECS = { 500, 1000, 2000, 5000, 10000 };

        /// <summary>
        /// Guards the four collections below; each change to them is followed by Monitor.PulseAll
        /// so waiters check again.
        /// </summary>
        readonly object mLock = new object();
        /// <summary>
        /// Revisions claimed for hydration that have not yet finished or failed.
        /// </summary>
        readonly HashSet<HydrationRequest> mInFlightRevisions = new HashSet<HydrationRequest>();
        /// <summary>
        /// For each revision, the segments saved so far by its current attempt.
        /// </summary>
        readonly Dictionary<HydrationRequest, HashSet<ulong>> mCompletedSegments =
            new Dictionary<HydrationRequest, HashSet<ulong>>();
        /// <summary>
        /// Last failure of each revision, kept until a new attempt claims it after the retry delay.
        /// </summary>
        readonly Dictionary<HydrationRequest, Exception> mRevisionErrors =
            new Dictionary<HydrationRequest, Exception>();
        readonly Dictionary<HydrationRequest, DateTime> mRevisionErrorTimes =
            new Dictionary<HydrationRequest, DateTime>();

        /// <summary>
        /// Cancelled by Stop; downloads observe the token and waiters check it.
        /// </summary>
        readonly CancellationTokenSource mStopCts = new CancellationTokenSource();

        readonly GitLfsClient mGitLfsClient;
        readonly Func<uint, RepId, GitConnectionInfo, GitCredentials> mGetGitCredentials;
        readonly GetWorkspaceGitLfsRevisionsCache mGetGitLfsRevisionsCache;
        readonly Func<RevisionIndexCache> mGetRevisionIndexCache;
        readonly Func<IBlobStore> mGetBlobStore;
        readonly StorageFiles mStorageFiles;
        readonly Codice.CM.Server.Throttle mThrottle;
        readonly FlexibleBufferPool mBufferPool;
        readonly TimeSpan mFailedHydrationRetryDelay;
        readonly int[] mDownloadRetryWaitMsecs;

        // How long a request waits for hydration to complete
        static readonly TimeSpan HYDRATION_WAIT_TIMEOUT = TimeSpan.FromMinutes(5);

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger("datalayerfs");
    }
}
