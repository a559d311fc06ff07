/*
 * Queues workspace retention requests through an unbounded single-reader channel and keeps each
 * request on disk as an empty file whose name encodes the organization, repository and UTC ticks.
 * StartNew starts two background tasks. One consumes requests, runs WorkspaceRetentionPolicy.Apply
 * keeping 10 revisions, and deletes the file when Apply returns true. The other re-enqueues files
 * left from earlier runs, oldest creation time first. Shedule writes the file before the channel
 * so that a request survives a restart. StopAsync completes the writer, cancels, waits for both
 * tasks and then disposes the token source.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

using Codice.CM.Common;
using Codice.LogWrapper;
using Codice.CM.Server;
using Codice.Client.Common;

using DatalayerFs.Caches;
using DatalayerFs.WritingActivity;

namespace DatalayerFs.WorkspaceRetention
{
    /// <summary>
    /// Instances are created only through StartNew, because the constructor is private.
    /// </summary>
    internal class WorkspaceRetentionScheduler
    {
        /// <summary>
        /// This is the directory holding one empty request file per pending request.
        /// </summary>
        readonly string mWorkspaceRetentionPath;
        /// <summary>
        /// Shedule and the disk loader both write to this writer, while only the consumer task
        /// reads from it.
        /// </summary>
        readonly ChannelWriter<Request> mChannelWriter;
        readonly Task mConsumeRequestsTask;
        readonly Task mEnqueuePendingFromDiskTask;
        /// <summary>
        /// This is cancelled by StopAsync to stop both tasks; it also acts as the "stopped" flag
        /// that Shedule checks.
        /// </summary>
        readonly CancellationTokenSource mCancellationTokenSource;
        readonly IActiveAlertTopic mAlertTopic;

        WorkspaceRetentionScheduler(
            string workspaceRetentionPath,
            ChannelWriter<Request> channelWriter,
            Task consumeRequestsTask,
            Task enqueuePendingFromDiskTask,
            IActiveAlertTopic alertTopic,
            CancellationTokenSource cancellationTokenSource)
        {
            mWorkspaceRetentionPath = workspaceRetentionPath;
            mChannelWriter = channelWriter;
            mConsumeRequestsTask = consumeRequestsTask;
            mEnqueuePendingFromDiskTask = enqueuePendingFromDiskTask;
            mAlertTopic = alertTopic;
            mCancellationTokenSource = cancellationTokenSource;
        }

        internal static WorkspaceRetentionScheduler StartNew(
            StorageFiles storageFiles,
            IDeleteChangesetFileBlobs deleteFileBlobs,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            TreeCache treeCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            RegisterWritingActivity registerWritingActivity,
            IActiveAlertTopic alertTopic)
        {
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            // SingleReader to prevent concurrency issues.
            // If that changes, ctime will need to be incorporated into the request file.

            Channel<Request> retentionRequestsChannel = Channel.CreateUnbounded<Request>(
                new UnboundedChannelOptions { SingleReader = true });

            string workspaceRetentionPath = storageFiles.Paths.GetWorkspacesRetentionQueueDirectory();

            // Both tasks start running at once. A file created by Shedule just after startup can
            // be enqueued both live and by the loader, and the second run of Apply then finds
            // little left to do.
            Task consumeRequestsTask = Task.Run(
                () => ConsumeRequestsAsync(
                    retentionRequestsChannel.Reader,
                    workspaceRetentionPath,
                    storageFiles,
                    deleteFileBlobs,
                    getWorkspaceGitLfsRevisionsCache,
                    getWorkspaceUvcsBlobMappingCache,
                    treeCache,
                    childItemIndexCache,
                    revisionIndexCache,
                    getBlobReferenceCache,
                    registerWritingActivity,
                    alertTopic,
                    cancellationTokenSource.Token));

            Task enqueuePendingRequestsFromDiskTask = Task.Run(
                () => EnqueuePendingRequestsFromDisk(
                    workspaceRetentionPath,
                    retentionRequestsChannel.Writer,
                    cancellationTokenSource.Token));

            WorkspaceRetentionScheduler workspaceRetentionScheduler = new WorkspaceRetentionScheduler(
                workspaceRetentionPath,
                retentionRequestsChannel.Writer,
                consumeRequestsTask,
                enqueuePendingRequestsFromDiskTask,
                alertTopic,
                cancellationTokenSource);

            return workspaceRetentionScheduler;
        }

        /// <summary>
        /// A second call returns at once because the source is already cancelled.
        /// </summary>
        internal async Task StopAsync()
        {
            if(mCancellationTokenSource.IsCancellationRequested)
                return;

            // Completing the writer first makes ReadAllAsync finish once the queue drains, and any
            // later TryWrite returns false.
            mChannelWriter.TryComplete();
            // Cancelling makes the consumer leave between requests and lets Apply stop at its
            // checkpoints. Requests still queued keep their files on disk for the next startup.
            mCancellationTokenSource.Cancel();
            await Task.WhenAll(mConsumeRequestsTask, mEnqueuePendingFromDiskTask);
            // The source is disposed only after both tasks have finished using its token.
            mCancellationTokenSource.Dispose();
        }

        /// <summary>
        /// The file write is attempted even after StopAsync, so a request made during shutdown is
        /// applied at the next startup.
        /// </summary>
        internal void Shedule(uint orgId, RepId workspaceRepId)
        {
            // The ticks make the file name differ between calls for the same workspace, so each
            // call gets its own request file.
            Request request = new Request(orgId, workspaceRepId, DateTime.UtcNow.Ticks);

            // Persist the request to disk first to ensure that it will be consumed eventually.
            TryScheduleOnDisk(request, mWorkspaceRetentionPath, mAlertTopic);

            if(mCancellationTokenSource.Token.IsCancellationRequested)
                return;

            // The result is ignored; a write refused by a completed channel leaves the request
            // only on disk.
            mChannelWriter.TryWrite(request);
        }

        /// <summary>
        /// Feeds the request files found at startup into the channel. Files that cannot be parsed
        /// are logged and left in place.
        /// </summary>
        static async Task EnqueuePendingRequestsFromDisk(
            string workspaceRetentionPath,
            ChannelWriter<Request> channelWriter,
            CancellationToken cancellationToken)
        {
            try
            {
                DirectoryInfo retentionDir = new DirectoryInfo(workspaceRetentionPath);

                // A missing directory means no request was ever persisted, so there is nothing to
                // replay.
                if(!retentionDir.Exists)
                    return;

                if(ServerConf.Get().IsMultiInstanceServer())
                {
                    // Waiting for the last running server instance to ensure that this background process
                    // does not start until the last startup has shutdown.
                    // When starting N server instances, they are raced to see which one gets the
                    // first pending workspace retention policy to apply first.
                    // The idea of applying the pending policies in the server startup is to ensure that
                    // workspace are not mutated before the same server does it, as if some workspace
                    // is mutated by a server, its pending policies are eliminated from disk.

                    bool lastInstance = await WaitForSingleRunningInstance.TryWaitAsync(
                        new GetRunningInstances(),
                        cancellationToken);

                    // When the wait does not confirm a single running instance, this instance
                    // replays nothing and leaves the files for another instance.
                    if(!lastInstance)
                        return;
                }

                // Ordering by creation time replays the requests in roughly the order they were
                // scheduled.
                foreach (FileInfo file in retentionDir.GetFiles().OrderBy(f => f.CreationTime))
                {
                    if(cancellationToken.IsCancellationRequested)
                        return;

                    if(!TryParseRequestFromFileName(file.Name, out Request request))
                    {
                        mLog.WarnFormat("Unexpected content for workspace retention file '{0}'.", file.FullName);
                        continue;
                    }

                    // The result is ignored; once StopAsync has completed the writer, the
                    // remaining files stay on disk.
                    channelWriter.TryWrite(request);
                }
            }
            catch(Exception ex)
            {
                // Cancellation and InvalidOperationException end the loader silently. Any other
                // error is logged with its stack trace.
                if(ex is OperationCanceledException)
                    return;

                if(ex is InvalidOperationException)
                    return;

                // Instead of using GetShortMessageForException, write the stack trace
                // for debugging purposes.
                mLog.ErrorFormat(
                    "Enqueuing workspace retention requests from disk failed with error:{0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        /// <summary>
        /// Applies queued requests one at a time until the writer completes and the queue is empty,
        /// or until cancellation.
        /// </summary>
        static async Task ConsumeRequestsAsync(
            ChannelReader<Request> channelReader,
            string workspaceRetentionPath,
            StorageFiles storageFiles,
            IDeleteChangesetFileBlobs deleteFileBlobs,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            TreeCache treeCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            RegisterWritingActivity registerWritingActivity,
            IActiveAlertTopic alertTopic,
            CancellationToken cancellationToken)
        {
            try
            {
                // ReadAllAsync is not given the token; the loop ends on writer completion and
                // checks cancellation itself before each request.
                await foreach (Request request in channelReader.ReadAllAsync())
                {
                    if(cancellationToken.IsCancellationRequested)
                        return;

                    // TryConsumeRequest catches every exception itself, so a failing workspace
                    // does not stop the loop.
                    TryConsumeRequest(
                        request,
                        workspaceRetentionPath,
                        storageFiles,
                        deleteFileBlobs,
                        getWorkspaceGitLfsRevisionsCache,
                        getWorkspaceUvcsBlobMappingCache,
                        treeCache,
                        childItemIndexCache,
                        revisionIndexCache,
                        getBlobReferenceCache,
                        registerWritingActivity,
                        alertTopic,
                        cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Reaching this handler ends retention for the rest of the process, which is why
                // an alert is raised as well as the log entry.
                mLog.ErrorFormat(
                    "Workspace retention stopped. Error consuming requests: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
                alertTopic.Error("Workspace retention stopped due to error: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Runs the policy for one request and deletes its file only when Apply returns true.
        /// Failures and cancellations keep the file so that the loader retries the request at the
        /// next startup.
        /// </summary>
        static void TryConsumeRequest(
            Request request,
            string workspaceRetentionPath,
            StorageFiles storageFiles,
            IDeleteChangesetFileBlobs deleteFileBlobs,
            GetWorkspaceGitLfsRevisionsCache getWorkspaceGitLfsRevisionsCache,
            GetWorkspaceUvcsBlobMappingCache getWorkspaceUvcsBlobMappingCache,
            TreeCache treeCache,
            ChildItemIndexCache childItemIndexCache,
            RevisionIndexCache revisionIndexCache,
            GetBlobReferenceCache getBlobReferenceCache,
            RegisterWritingActivity registerWritingActivity,
            IActiveAlertTopic alertTopic,
            CancellationToken cancellationToken)
        {
            try
            {
                if (!WorkspaceRetentionPolicy.Apply(
                        request.OrganizationId,
                        request.WorkspaceRepId,
                        numRevisionsToKeep: 10,
                        storageFiles,
                        deleteFileBlobs,
                        getWorkspaceGitLfsRevisionsCache,
                        getWorkspaceUvcsBlobMappingCache,
                        treeCache,
                        childItemIndexCache,
                        revisionIndexCache,
                        getBlobReferenceCache,
                        registerWritingActivity,
                        cancellationToken))
                    return; // eg. cancellationToken has been canceled

                // Deleting the file is the only step that marks the request as done; a crash
                // before this point leads to a replay at startup.
                TryDeleteRequestFromDisk(request, workspaceRetentionPath, alertTopic);
            }
            catch(OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error applying retention policy for workspace {0}@{1}. Error:{2}{3}{4}",
                    request.WorkspaceRepId,
                    request.OrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
                alertTopic.Error(
                    "Error applying retention policy for workspace {0}@{1}. Error:{2}",
                    request.WorkspaceRepId,
                    request.OrganizationId,
                    ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the file name from the request fields, so the name must round-trip through
        /// GetRequestFileName and TryParseRequestFromFileName.
        /// </summary>
        static void TryDeleteRequestFromDisk(
            Request request,
            string workspaceRetentionPath,
            IActiveAlertTopic alertTopic)
        {
            string filePath = Path.Combine(
                workspaceRetentionPath,
                GetRequestFileName(
                    request.OrganizationId,
                    request.WorkspaceRepId,
                    request.Ticks));

            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                // A delete that threw but left no file behind is treated as success.
                if(!File.Exists(filePath))
                    return;

                mLog.WarnFormat(
                    "Cannot delete the workspace retention request file '{0}'. Error: {1}",
                    filePath,
                    ex.Message);
                alertTopic.Error(
                    "Cannot delete the workspace retention request file '{0}'. Error: {1}",
                    filePath,
                    ex.Message);
            }
        }

        /// <summary>
        /// Creates the request's marker file and, if the first attempt fails, creates the directory
        /// and tries again. A final failure is logged and alerted, but the request is still
        /// enqueued in memory by Shedule.
        /// </summary>
        static void TryScheduleOnDisk(
            Request request,
            string workspaceRetentionPath,
            IActiveAlertTopic alertTopic)
        {
            string requestFilePath = Path.Combine(
                workspaceRetentionPath,
                GetRequestFileName(
                    request.OrganizationId,
                    request.WorkspaceRepId,
                    request.Ticks));

            try
            {
                CreateEmptyFile(requestFilePath);
                return;
            }
            catch (Exception)
            {
                // possible because the workspace retention directory does not exist, so just create it!

                if(File.Exists(requestFilePath))
                    return;
            }

            try
            {
                // CreateDirectory does nothing when the directory already exists, so the retry
                // also covers failures caused by other problems.
                Directory.CreateDirectory(workspaceRetentionPath);
                CreateEmptyFile(requestFilePath);
            }
            catch (Exception ex)
            {
                // As in the first attempt, an existing file counts as success even when an
                // exception was thrown.
                if(File.Exists(requestFilePath))
                    return;

                mLog.ErrorFormat(
                    "Cannot create the workspace retention request file '{0}'. Error: {1}{2}{3}",
                    requestFilePath,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
                alertTopic.Error(
                    "Cannot create the workspace retention request file '{0}'. Error: {1}",
                    requestFilePath,
                    ex.Message);
            }
        }

        /// <summary>
        /// For example, org 3, a RepId printed as "12" and ticks 100 give "org_3_rep_12_ticks_100".
        /// TryParseRepId accepts only the forms "id" and "id_iteration".
        /// </summary>
        static string GetRequestFileName(
            uint orgId,
            RepId workspaceRepId,
            long ticks)
        {
            return $"org_{orgId}_rep_{workspaceRepId.ToString()}_ticks_{ticks}";
        }

        /// <summary>
        /// Reverses GetRequestFileName. "org_3_rep_12_2_ticks_100" yields org 3, RepId(12, 2) and
        /// ticks 100. Any deviation returns false with Request.Empty.
        /// </summary>
        static bool TryParseRequestFromFileName(
            ReadOnlySpan<char> name,
            out Request request)
        {
            request = Request.Empty;

            if (!name.StartsWith("org_"))
                return false;

            name = name.Slice("org_".Length);

            // Parse OrganizationId
            int repIdSepIndex = name.IndexOf("_rep_");

            // An index of 0 means the organization part is empty, so the name is rejected just as
            // when the separator is missing.
            if (repIdSepIndex <= 0) return false;

            if (!uint.TryParse(name.Slice(0, repIdSepIndex), out uint orgId))
                return false;

            name = name.Slice(repIdSepIndex + "_rep_".Length);

            // Parse WorkspaceRepId
            int ticksSepIndex = name.IndexOf("_ticks_");
            // The search for "_ticks_" finds the first occurrence, so an underscore inside "12_2"
            // does not split the repository part early.
            if (ticksSepIndex <= 0) return false;

            // Any text after the ticks digits makes long.TryParse fail, so the whole name is
            // rejected.
            if (!TryParseRepId(name.Slice(0, ticksSepIndex), out RepId workspaceRepId))
                return false;

            // Parse Ticks
            if (!long.TryParse(name.Slice(ticksSepIndex + "_ticks_".Length), out long ticks))
                return false;

            // Success
            request = new Request(orgId, workspaceRepId, ticks);

            return true;
        }

        /// <summary>
        /// Accepts "12" as RepId(12) and "12_2" as RepId(12, 2), splitting at the first underscore.
        /// "12_2_3" fails because "2_3" is not a uint.
        /// </summary>
        static bool TryParseRepId(ReadOnlySpan<char> repIdStr, out RepId repId)
        {
            int sepIndex = repIdStr.IndexOf('_');

            if (sepIndex == -1)
            {
                if (!uint.TryParse(repIdStr, out uint singleRepId))
                {
                    repId = RepId.Invalid;
                    return false;
                }

                repId = new RepId(singleRepId);
                return true;
            }

            if (!uint.TryParse(repIdStr.Slice(0, sepIndex), out uint id) ||
                !uint.TryParse(repIdStr.Slice(sepIndex + 1), out uint iteration))
            {
                repId = RepId.Invalid;
                return false;
            }

            repId = new RepId(id, iteration);
            return true;
        }


        /// <summary>
        /// FileMode.Create truncates an existing file, so calling this twice for the same name
        /// leaves a single empty file. The name carries all the request data.
        /// </summary>
        static void CreateEmptyFile(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
            }
        }

        /// <summary>
        /// This is one pending retention request. Its three fields together form the request file's
        /// name.
        /// </summary>
        struct Request
        {
            internal readonly uint OrganizationId;
            internal readonly RepId WorkspaceRepId;
            /// <summary>
            /// These are the UTC ticks taken when Shedule ran; they tell apart the files of
            /// repeated requests for the same workspace.
            /// </summary>
            internal readonly long Ticks;

            public Request(uint orgId, RepId workspaceRepId, long ticks)
            {
                OrganizationId = orgId;
                WorkspaceRepId = workspaceRepId;
                Ticks = ticks;
            }

            /// <summary>
            /// This is the value a failed parse gives back through its out parameter.
            /// </summary>
            internal static readonly Request Empty = new Request(uint.MaxValue, RepId.Invalid, 0);
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
