/*
 * Keeps job requests both as empty files in a queue directory and in an unbounded single-reader
 * channel, so requests survive a restart. Enqueue writes the file before the channel. The consumer
 * task passes each request to ExecuteJob, and a request file is deleted only through the callback
 * that ExecuteJob calls for finished or discarded jobs. A second task first waits, on a
 * multi-instance server, until this server is the only running instance. It then sets a shared
 * flag that lets keyed jobs run and replays each request file whose name parses, oldest first.
 * StopAsync completes the channel, cancels both tasks and waits for them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Codice.CM.Data;
using Codice.LogWrapper;
using static Codice.CM.Server.WaitForSingleRunningInstance;

namespace Codice.CM.Server.Jobs
{
    public class JobQueue
    {
        private JobQueue(
            string queuePath,
            ChannelWriter<JobRequest> channelWriter,
            Task consumeTask,
            Task enqueueFromDiskTask,
            IActiveAlertTopic alertTopic,
            CancellationTokenSource cancellationTokenSource)
        {
            mQueuePath = queuePath;
            mChannelWriter = channelWriter;
            mConsumeTask = consumeTask;
            mEnqueueFromDiskTask = enqueueFromDiskTask;
            mAlertTopic = alertTopic;
            mCancellationTokenSource = cancellationTokenSource;
        }

        /// <summary>
        /// theOnlyInstance starts set when the server is not configured as multi-instance, so keyed
        /// jobs can run at once; otherwise the disk task sets it. Both background tasks share one
        /// cancellation source, which the returned queue owns.
        /// </summary>
        public static JobQueue StartNew(
            string queuePath,
            ExecuteJob executeJob,
            IGetRunningInstances getRunningInstances,
            IActiveAlertTopic alertTopic)
        {
            var cancellationTokenSource = new CancellationTokenSource();

            var theOnlyInstance = new ManualResetEventSlim(
                initialState: !ServerConf.Get().IsMultiInstanceServer());

            // The channel start empty, the disk queue is loaded once
            // this instance is confirmed to be the only running one
            var channel = Channel.CreateUnbounded<JobRequest>(new UnboundedChannelOptions
            {
                SingleReader = true,
            });

            Task consumeTask = Task.Run(() => ConsumeAsync(
                queuePath, channel.Reader, executeJob, theOnlyInstance, alertTopic,
                cancellationTokenSource.Token));
            Task enqueueFromDiskTask = Task.Run(() => EnqueuePendingContentFromDiskAsync(
                queuePath, channel.Writer, getRunningInstances, theOnlyInstance, alertTopic,
                cancellationTokenSource.Token));

            var jobQueue = new JobQueue(
                queuePath, channel.Writer, consumeTask, enqueueFromDiskTask,
                alertTopic, cancellationTokenSource);

            return jobQueue;
        }

        /// <summary>
        /// A second call returns early because the source is already cancelled. The cancellation
        /// comes right after the channel is completed, so buffered requests are not run, but their
        /// files stay for the next start. The source is disposed only after both tasks finish.
        /// </summary>
        public async Task StopAsync()
        {
            if (mCancellationTokenSource.IsCancellationRequested)
                return;

            mChannelWriter.TryComplete();
            mCancellationTokenSource.Cancel();

            await Task.WhenAll(mConsumeTask, mEnqueueFromDiskTask);

            mCancellationTokenSource.Dispose();
        }

        /// <summary>
        /// After StopAsync the channel write fails silently, but the file already exists, so the
        /// job runs on the next start.
        /// </summary>
        public void Enqueue(uint orgId, Guid jobId)
        {
            JobRequest jobRequest = new JobRequest(orgId, jobId);

            // Before the in-memory write, so the request
            // will be reloaded if the server stops before consuming it
            EnqueueOnDisk(mQueuePath, jobRequest, mAlertTopic);

            mChannelWriter.TryWrite(jobRequest);
        }

        /// <summary>
        /// Creates a zero-length file whose name carries the request. A failed create counts as
        /// success if the file exists anyway; otherwise the directory is created and the create is
        /// retried once. If the retry also fails, the error is logged and alerted, and Enqueue
        /// still queues the request in memory.
        /// </summary>
        static void EnqueueOnDisk(
            string queuePath,
            JobRequest jobRequest,
            IActiveAlertTopic alertTopic)
        {
            string requestFilePath = System.IO.Path.Combine(
                queuePath, GetRequestFileName(jobRequest));

            try
            {
                using (System.IO.File.Create(requestFilePath)) { }
            }
            catch (Exception)
            {
                if (System.IO.File.Exists(requestFilePath))
                    return;

                // Creating the file can fail if the directory had been
                // deleted after the server start, create it and retry
                try
                {
                    System.IO.Directory.CreateDirectory(queuePath);
                    using (System.IO.File.Create(requestFilePath)) { }
                }
                catch (Exception ex2)
                {
                    if (System.IO.File.Exists(requestFilePath))
                        return;

                    mLog.ErrorFormat(
                        "Cannot create the job request file '{0}'. Error: {1}{2}{3}",
                        requestFilePath,
                        ex2.Message,
                        Environment.NewLine,
                        ex2.StackTrace);

                    alertTopic.Error(
                        "Cannot create the job request file '{0}': the job is not recovered " +
                        "after a restart, and a job with a key held while another instance " +
                        "runs will not run. Error: {1}",
                        requestFilePath,
                        ex2.Message);
                }
            }
        }

        /// <summary>
        /// Requests are processed one at a time, and each ExecuteAsync call waits for a free job
        /// slot, so requests pile up in the channel while all slots are busy. The flag is read for
        /// each request, so keyed requests read before it is set are skipped and left on disk for
        /// the replay.
        /// </summary>
        static async Task ConsumeAsync(
            string queuePath,
            ChannelReader<JobRequest> channelReader,
            ExecuteJob executeJob,
            ManualResetEventSlim theOnlyInstance,
            IActiveAlertTopic alertTopic,
            CancellationToken cancellationToken)
        {
            var deleteRequest = new Action<JobRequest>(
                request => TryDeleteRequestFromDisk(queuePath, request, alertTopic));

            try
            {
                await foreach (var jobRequest in channelReader.ReadAllAsync())
                {
                    // Once stopping, buffered requests are left unrun and their files are kept.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    try
                    {
                        await executeJob.ExecuteAsync(
                            jobRequest, theOnlyInstance.IsSet, deleteRequest,
                            alertTopic, cancellationToken);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The request file is kept on purpose so the next server start queues the job again
                        ReportRequestFailure(jobRequest, ex, alertTopic);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                // Any other error ends the consumer for good, so queued requests then run only
                // after a restart.
                mLog.ErrorFormat(
                    "Consume jobs queue failed with error:{0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                alertTopic.Error(
                    "Job queue stopped. Error consuming requests: {0}",
                    ex.Message);
            }
        }

        /// <summary>
        /// Guarded so that a failing log or alert cannot escape the loop's catch and end the
        /// consumer.
        /// </summary>
        static void ReportRequestFailure(
            JobRequest jobRequest,
            Exception ex,
            IActiveAlertTopic alertTopic)
        {
            try
            {
                mLog.ErrorFormat(
                    "Job {0}@{1} could not be processed, its request file is kept and will be queued again on the next server start. Error: {2}{3}{4}",
                    jobRequest.JobId,
                    jobRequest.OrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                alertTopic.Error(
                    "Job {0}@{1} could not be processed. Error: {2}",
                    jobRequest.JobId,
                    jobRequest.OrganizationId,
                    ex.Message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs once per start. The flag is set before the directory is listed, so keyed requests
        /// that the consumer skipped earlier are picked up from their files. Requests already
        /// queued in memory can be queued a second time; ExecuteJob skips one whose reservation is
        /// refused and discards one whose job already finished.
        /// </summary>
        static async Task EnqueuePendingContentFromDiskAsync(
            string queuePath,
            ChannelWriter<JobRequest> channelWriter,
            IGetRunningInstances getRunningInstances,
            ManualResetEventSlim theOnlyInstance,
            IActiveAlertTopic alertTopic,
            CancellationToken cancellationToken)
        {
            try
            {
                bool bIsMultiInstanceServer = ServerConf.Get().IsMultiInstanceServer();
                if (bIsMultiInstanceServer &&
                    !await TryWaitToBeTheOnlyInstanceAsync(getRunningInstances, cancellationToken))
                {
                    // A false result ends the task without a scan, and the finally still sets the
                    // flag.
                    return;
                }

                // The jobs with a key can run from here on
                theOnlyInstance.Set();

                // A missing directory means nothing is pending; Enqueue creates it again when
                // needed.
                var directoryInfo = new System.IO.DirectoryInfo(queuePath);
                if (!directoryInfo.Exists)
                    return;

                // Oldest creation time first, so jobs replay roughly in the order they were
                // queued.
                foreach (var pendingFile in directoryInfo
                                .GetFiles()
                                .OrderBy(f => f.CreationTime))
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Files with other names are left in place and only produce a warning.
                    if (!TryParseRequestFromFileName(
                            pendingFile.Name, out JobRequest request))
                    {
                        mLog.WarnFormat(
                            "Unexpected file {0} at {1}.",
                            pendingFile.Name,
                            queuePath);
                        continue;
                    }

                    // TryWrite fails once the channel is completed, which leaves the file for the
                    // next start.
                    channelWriter.TryWrite(request);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Enqueuing from disk to job queue failed with error:{0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                alertTopic.Error(
                    "The job requests on disk could not be queued, they will run on the next server start. Error: {0}",
                    ex.Message);
            }
            finally
            {
                // Set on every exit, including the early returns and a failed scan, so the
                // consumer stops holding keyed jobs back.
                theOnlyInstance.Set();
            }
        }

        /// <summary>
        /// An error while waiting is logged and counted as being the only instance, which lets
        /// keyed jobs run.
        /// </summary>
        static async Task<bool> TryWaitToBeTheOnlyInstanceAsync(
            IGetRunningInstances getRunningInstances,
            CancellationToken cancellationToken)
        {
            try
            {
                return await WaitForSingleRunningInstance
                    .TryWaitAsync(getRunningInstances, cancellationToken);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Cannot read the running instances, jobs with a key will run from now on as if this server were the only instance. Error: {0}{1}{2}",
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return true;
            }
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, and a failure after which the file is
        /// gone is ignored, so deleting an already removed request is silent. A file that remains
        /// raises an alert and is queued again by the next start's replay.
        /// </summary>
        static void TryDeleteRequestFromDisk(
            string queuePath,
            JobRequest jobRequest,
            IActiveAlertTopic alertTopic)
        {
            string requestFilePath = System.IO.Path.Combine(
                queuePath, GetRequestFileName(jobRequest));

            try
            {
                System.IO.File.Delete(requestFilePath);
            }
            catch (Exception ex)
            {
                if (!System.IO.File.Exists(requestFilePath))
                    return;

                mLog.WarnFormat(
                    "Cannot delete the job request file '{0}'. Error:{1}{2}{3}",
                    requestFilePath,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                alertTopic.Error(
                    "Cannot delete the job request file '{0}'. Error: {1}",
                    requestFilePath,
                    ex.Message);
            }
        }

        /// <summary>
        /// Example: organization 12 gives org_12_job_ followed by the job id as 32 hex digits
        /// without hyphens.
        /// </summary>
        static string GetRequestFileName(JobRequest jobRequest)
        {
            return $"{RequestFilePrefix}{jobRequest.OrganizationId}" +
                   $"{RequestFileInfix}{jobRequest.JobId:N}";
        }

        /// <summary>
        /// Reverses GetRequestFileName. An infixIndex of 0 means an empty organization part and -1
        /// a missing infix, and both are rejected. The organization part must parse as uint and the
        /// rest as a Guid, so org_12_job_ plus 32 hex digits yields organization 12.
        /// </summary>
        static bool TryParseRequestFromFileName(
            ReadOnlySpan<char> fileName, out JobRequest request)
        {
            // Empty is only the out value on failure; callers check the return value.
            request = JobRequest.Empty;

            if (!fileName.StartsWith(RequestFilePrefix))
                return false;

            fileName = fileName.Slice(RequestFilePrefix.Length);

            int infixIndex = fileName.IndexOf(RequestFileInfix);
            if (infixIndex <= 0)
                return false;

            if (!uint.TryParse(fileName.Slice(0, infixIndex), out uint orgId))
                return false;

            if (!Guid.TryParse(fileName.Slice(infixIndex + RequestFileInfix.Length), out Guid jobId))
                return false;

            request = new JobRequest(orgId, jobId);
            return true;
        }

        const string RequestFilePrefix = "org_";
        const string RequestFileInfix = "_job_";

        readonly string mQueuePath;
        readonly ChannelWriter<JobRequest> mChannelWriter;
        readonly Task mConsumeTask;
        readonly Task mEnqueueFromDiskTask;
        readonly IActiveAlertTopic mAlertTopic;
        readonly CancellationTokenSource mCancellationTokenSource;

        static readonly ILog mLog = LogManager.GetLogger("jobs");
    }
}
