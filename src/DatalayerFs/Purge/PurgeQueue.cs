/*
 * Keeps a queue of purge requests that lasts across restarts. Each request is first stored as an
 * empty file whose name holds the organization id and purge id, and is then added to an in-memory
 * blocking collection. StartNew starts two background threads that share one collection and one
 * cancellation token. One thread reloads request files left on disk, oldest first. The other takes
 * requests one by one and passes them to the supplied callback: a true result deletes the
 * request's file, and a false result puts the request back in the queue. Stop stops adding,
 * cancels the shared token, waits for the consumer and disposes the collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Codice.CM.Server;

using Codice.LogWrapper;

namespace DatalayerFs.Purge
{
    internal class PurgeQueue
    {
        /// <summary>
        /// The consumer thread is created before the instance so the instance can keep it for the
        /// Join in Stop. The disk-loading thread is started first and the consumer second, and both
        /// use the same token source as the returned instance.
        /// </summary>
        internal static PurgeQueue StartNew(
            string queueName,
            string queuePath,
            Func<uint, Guid, CancellationToken, bool> tryConsumePurgeRequest
        )
        {
            CancellationTokenSource cancellationTokenSource = new();
            // With no backing collection given, BlockingCollection uses an unbounded
            // ConcurrentQueue. Requests are therefore taken in FIFO order, and a request that is
            // added again goes to the back.
            BlockingCollection<Request> queue = new();

            Thread consumerThread = new(
                () => Consume(queueName, queuePath, queue, tryConsumePurgeRequest, cancellationTokenSource.Token));

            consumerThread.Name = queueName + "-Consumer";
            // Background threads do not keep the process alive when it exits.
            consumerThread.IsBackground = true;

            PurgeQueue result = new(
                queuePath, queue, consumerThread, cancellationTokenSource);

            Thread enqueueFromDiskThread = new(
                () => EnqueuePendingContentFromDisk(queueName, queuePath, queue, cancellationTokenSource.Token));

            enqueueFromDiskThread.IsBackground = true;
            enqueueFromDiskThread.Name = queueName + "-EnqueueFromDisk";
            enqueueFromDiskThread.Start();

            consumerThread.Start();

            return result;
        }

        /// <summary>
        /// A second call returns at once because the token is already cancelled. CompleteAdding
        /// makes later adds throw InvalidOperationException, and Cancel wakes a consumer blocked in
        /// Take with OperationCanceledException; Consume returns quietly on both. Join waits at
        /// most the timeout, and the collection is disposed after that wait whether or not the
        /// thread has ended.
        /// </summary>
        internal void Stop(TimeSpan timeout)
        {
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mQueue.CompleteAdding();

            mCancellationTokenSource.Cancel();

            mConsumerThread.Join(timeout);

            mQueue.Dispose();
        }

        /// <summary>
        /// The file is written before the cancellation check, so a request made after Stop is still
        /// kept on disk. The disk loader of a later StartNew on the same path picks it up.
        /// </summary>
        internal void Enqueue(uint orgId, Guid purgeId)
        {
            Request purgeRequest = new(orgId, purgeId);
            EnqueueOnDisk(mQueuePath, purgeRequest);

            if (mCancellationTokenSource.Token.IsCancellationRequested)
                return;

            // A timeout of -1 waits without limit. The collection is unbounded, so the call waits
            // only on cancellation, never on capacity.
            mQueue.TryAdd(purgeRequest, -1, mCancellationTokenSource.Token);
        }

        /// <summary>
        /// The file is created empty and closed at once by the using declaration, because the name
        /// carries all the request data. File.Create overwrites an existing file, so enqueueing the
        /// same request twice leaves one file.
        /// </summary>
        static void EnqueueOnDisk(string mQueuePath, Request purgeRequest)
        {
            using FileStream stream = File.Create(
                Path.Combine(mQueuePath, GetRequestFileName(purgeRequest)));
        }

        /// <summary>
        /// Take blocks until a request arrives or the token is cancelled. The loop ends only
        /// through cancellation or an exception.
        /// </summary>
        static void Consume(
            string queueName,
            string queuePath,
            BlockingCollection<Request> queue,
            Func<uint, Guid, CancellationToken, bool> tryConsumePurgeRequest,
            CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    Request purgeRequest = queue.Take(cancellationToken);

                    bool purgeRequestConsumed = tryConsumePurgeRequest(
                        purgeRequest.OrganizationId,
                        purgeRequest.PurgeId,
                        cancellationToken);

                    if (!purgeRequestConsumed)
                    {
                        // A request the callback did not consume goes to the back of the queue and
                        // its file stays on disk. It is tried again after the requests already
                        // waiting.
                        queue.TryAdd(purgeRequest, -1, cancellationToken);
                        continue;
                    }

                    // The file is removed only after the callback reports success. A request still
                    // being processed when the process stops is therefore reloaded at the next
                    // start.
                    TryDeleteRequestFromDisk(queuePath, purgeRequest);
                }
            }
            catch (Exception e)
            {
                // These two exceptions are how Stop normally ends the loop through cancellation or
                // completed adding, so they are not logged.
                if (e is OperationCanceledException or InvalidOperationException)
                    return;

                mLog.ErrorFormat(
                    "Consume queue {0} failed with error:{1}",
                    queueName,
                    e.Message);

                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    e.StackTrace);
            }
        }

        /// <summary>
        /// A missing directory means there is nothing to reload.
        /// </summary>
        static void EnqueuePendingContentFromDisk(
            string queueName,
            string queuePath,
            BlockingCollection<Request> queue,
            CancellationToken cancellationToken)
        {
            try
            {
                DirectoryInfo directory = new(queuePath);
                if (!directory.Exists)
                    return;

                // On a multi-instance server, files are loaded only if
                // WaitForSingleRunningInstance.TryWait succeeds within five minutes. Otherwise the
                // files are left on disk and nothing is queued.
                if (ServerConf.Get().IsMultiInstanceServer())
                {
                    if (!WaitForSingleRunningInstance.TryWait(
                        TimeSpan.FromMinutes(WaitMinutesForSingleInstance),
                        new GetRunningInstances(),
                        cancellationToken))
                    {
                        mLog.WarnFormat(
                            "Another instance is still running after {0} minutes.Don't queue the content on {1} as it belongs to the another instance.",
                            WaitMinutesForSingleInstance,
                            queuePath);
                        return;
                    }
                }

                // Sorting by creation time replays requests in the order their files were created.
                FileInfo[] files = directory.GetFiles().OrderBy(f => f.CreationTime).ToArray();
                foreach (FileInfo file in files)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // A file whose name does not parse is logged and left in place.
                    if (!TryParseRequestFromFileName(file.Name, out Request purgeRequest))
                    {
                        mLog.WarnFormat(
                            "Unexpected file {0} at {1}.",
                            file.Name,
                            queuePath);

                        continue;
                    }

                    // TryAdd on this unbounded collection succeeds unless adding was completed by
                    // Stop. In that case it throws InvalidOperationException, which ends the
                    // loading quietly.
                    queue.TryAdd(purgeRequest);
                }
            }
            catch (Exception e)
            {
                if (e is OperationCanceledException or InvalidOperationException)
                    return;

                mLog.ErrorFormat(
                    "Enqueuing from disk to queue {0} failed with error:{1}",
                    queueName,
                    e.Message);

                mLog.DebugFormat(
                    "StackTrace:{0}{1}",
                    Environment.NewLine,
                    e.StackTrace);
            }
        }

        /// <summary>
        /// File.Delete does not throw for a file that does not exist. If it throws but the file is
        /// gone anyway, the error is ignored. Otherwise only a warning is logged and the file is
        /// reloaded at the next start.
        /// </summary>
        static void TryDeleteRequestFromDisk(
            string queuePath,
            Request purgeRequest)
        {
            string purgeRequestFilePath = Path.Combine(queuePath, GetRequestFileName(purgeRequest));

            try
            {
                File.Delete(purgeRequestFilePath);
            }
            catch (Exception e)
            {
                if (!File.Exists(purgeRequestFilePath))
                    return;

                mLog.WarnFormat(
                    "Cannot delete the purge request {0}. Error:{1}",
                    purgeRequest,
                    e.Message);
            }
        }

        /// <summary>
        /// For example, organization 42 gives org_42_purge_ followed by the purge id in the N
        /// format, which is 32 hex digits with no hyphens.
        /// </summary>
        static string GetRequestFileName(Request purgeRequest)
        {
            return $"org_{purgeRequest.OrganizationId}_purge_{purgeRequest.PurgeId:N}";
        }

        /// <summary>
        /// Reverses GetRequestFileName. For org_42_purge_ followed by a Guid, removing org_ leaves
        /// 42_purge_..., IndexOf finds _purge_ at 2, 42 parses as the uint and the rest parses as
        /// the Guid. An index of 0 means an empty organization id and is rejected.
        /// </summary>
        static bool TryParseRequestFromFileName(
            ReadOnlySpan<char> fileName,
            out Request request)
        {
            // Set before any check, so every false return leaves request as Empty.
            request = Request.Empty;

            if (!fileName.StartsWith(OrgPrefix))
                return false;

            fileName = fileName.Slice(OrgPrefix.Length);

            int purgeIdx = fileName.IndexOf(PurgePrefix);
            if (purgeIdx <= 0)
                return false;

            if (!uint.TryParse(fileName.Slice(0, purgeIdx), out uint orgId))
                return false;

            if (!Guid.TryParse(fileName.Slice(purgeIdx + PurgePrefix.Length), out Guid purgeId))
                return false;

            request = new(orgId, purgeId);
            return true;
        }

        PurgeQueue(
            string queuePath,
            BlockingCollection<Request> queue,
            Thread consumerThread,
            CancellationTokenSource cancellationTokenSource)
        {
            mQueuePath = queuePath;
            mQueue = queue;
            mConsumerThread = consumerThread;
            mCancellationTokenSource = cancellationTokenSource;
        }

        readonly string mQueuePath;
        readonly BlockingCollection<Request> mQueue;
        readonly Thread mConsumerThread;
        readonly CancellationTokenSource mCancellationTokenSource;

        struct Request
        {
            internal Request(uint orgId, Guid purgeId)
            {
                OrganizationId = orgId;
                PurgeId = purgeId;
            }

            internal readonly uint OrganizationId;
            internal readonly Guid PurgeId;

            /// <summary>
            /// Empty marks a request that could not be parsed, using uint.MaxValue and Guid.Empty.
            /// </summary>
            internal static readonly Request Empty = new(uint.MaxValue, Guid.Empty);
        }

        const string OrgPrefix = "org_";
        const string PurgePrefix = "_purge_";
        const int WaitMinutesForSingleInstance = 5;

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
