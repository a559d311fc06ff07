/*
 * Runs registered job executors for queued requests, keeping at most a fixed number of jobs
 * running at once. Types that supply an exclusion key go through a shared ExclusionTable, which
 * can park a request while another job of the same key runs. ExecuteAsync reserves the job id,
 * reads the job, discards or fails requests that cannot run, and then either parks a keyed request
 * or admits it. Admitted jobs wait for a semaphore slot and then run on a pool thread in RunChain.
 * After each keyed job, RunChain takes over the next parked request of that key with the same
 * slot. Requests are removed only through the deleteRequest callback, so any request left
 * undeleted stays for the next server start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;
using PlasticPipe.Server;

namespace Codice.CM.Server.Jobs
{
    public class ExecuteJob
    {
        /// <summary>
        /// Maps an operation type to its executor and replaces any earlier executor for that type.
        /// The exclusion key callback is stored only when given, so registering a type again
        /// without one keeps the callback from an earlier call.
        /// </summary>
        public void Register(
            JobOperationType operationType,
            Func<uint, string, SEID, CancellationToken, JobResult> executor,
            TryGetExclusionKey tryGetExclusionKey = null)
        {
            mExecutors[(short)operationType] = executor;

            if (tryGetExclusionKey == null)
                return;

            mExclusionKeys[(short)operationType] = tryGetExclusionKey;
        }

        /// <summary>
        /// maxConcurrentJobs caps how many chains hold a semaphore slot at once. It must be at
        /// least 1, because SemaphoreSlim rejects a maximum of zero or less.
        /// </summary>
        internal ExecuteJob(int maxConcurrentJobs)
        {
            mSemaphore = new SemaphoreSlim(maxConcurrentJobs, maxConcurrentJobs);
        }

        /// <summary>
        /// Returns once the request is skipped, discarded or parked, or once its chain is
        /// scheduled; it does not wait for the job itself. It does wait for a free semaphore slot,
        /// so the single consumer takes no more requests while all slots are busy. When
        /// bIsTheOnlyInstance is false, keyed jobs are left on disk instead of run.
        /// </summary>
        internal async Task ExecuteAsync(
            JobRequest request,
            bool bIsTheOnlyInstance,
            Action<JobRequest> deleteRequest,
            IActiveAlertTopic alertTopic,
            CancellationToken cancellationToken)
        {
            // A refused reservation drops the request without touching its file. This return comes
            // before the try, so the finally does not release a reservation that belongs to
            // someone else.
            if (!mExclusionTable.TryReserve(request.JobId))
            {
                mLog.DebugFormat(
                    "Job {0}@{1} is already queued or running, skipping the duplicated request",
                    request.JobId,
                    request.OrganizationId);
                return;
            }

            // Tracks whether ownership of the reservation was passed on; every return before that
            // point, and any exception from reading the job, releases the reservation in the
            // finally.
            bool bIsAdmitted = false;

            try
            {
                // Not guarded: a failure here goes to the caller, which reports it and keeps the
                // request file.
                JobInfo job = JobQueryFactory.Get().GetJobInfo(
                    request.OrganizationId, request.JobId);

                if (DiscardIfNotRunnable(request, job, mExecutors, deleteRequest))
                    return;

                ExclusionKeyId? keyOrNull = null;

                // Types registered without a key callback run with no key and are never parked.
                if (mExclusionKeys.TryGetValue((short)job.OperationType, out TryGetExclusionKey tryGetExclusionKey))
                {
                    if (!TryCalculateExclusionKey(request, job, tryGetExclusionKey, out ExclusionKeyId key))
                    {
                        FailJob(
                            request,
                            string.Format(
                                "Cannot calculate the exclusion key of job {0}@{1}",
                                request.JobId,
                                request.OrganizationId),
                            deleteRequest);
                        return;
                    }

                    keyOrNull = key;
                }

                // The request file is not deleted, so the disk replay that follows once this
                // server is the only instance queues the request again.
                if (keyOrNull.HasValue && !bIsTheOnlyInstance)
                {
                    mLog.InfoFormat(
                        "Job {0}@{1} kept on disk until this server is the only running instance",
                        request.JobId,
                        request.OrganizationId);
                    return;
                }

                // Keyless jobs skip the table's admission step and start straight away.
                Admission admission = keyOrNull.HasValue
                    ? mExclusionTable.Admit(request, keyOrNull.Value)
                    : Admission.Start;

                // From here on the reservation is owned by
                // the returned chained job or, if the key
                // is busy, by the parked request
                bIsAdmitted = true;

                // A parked request is picked up later, when RunChain of the job running that key
                // gets it back from TryHandOff.
                if (admission == Admission.Park)
                {
                    mLog.InfoFormat(
                        "Job {0}@{1} parked until the running job of key {2} ends",
                        request.JobId,
                        request.OrganizationId,
                        keyOrNull.Value);
                    return;
                }

                await StartAsync(
                    request,
                    job,
                    keyOrNull,
                    mExecutors,
                    mExclusionTable,
                    mSemaphore,
                    deleteRequest,
                    alertTopic,
                    cancellationToken);
            }
            finally
            {
                if (!bIsAdmitted)
                    mExclusionTable.Release(request.JobId);
            }
        }

        /// <summary>
        /// Takes a semaphore slot and schedules RunChain on the thread pool; RunChain releases the
        /// slot when the chain ends.
        /// </summary>
        static async Task StartAsync(
            JobRequest request,
            JobInfo job,
            ExclusionKeyId? key,
            Dictionary<short, Func<uint, string, SEID, CancellationToken, JobResult>> executors,
            ExclusionTable exclusionTable,
            SemaphoreSlim semaphore,
            Action<JobRequest> deleteRequest,
            IActiveAlertTopic alertTopic,
            CancellationToken cancellationToken)
        {
            try
            {
                // If the wait is cancelled, the admission is rolled back here before rethrowing,
                // because bIsAdmitted already keeps ExecuteAsync's finally from releasing it.
                await semaphore.WaitAsync(cancellationToken);
            }
            catch
            {
                UndoAdmission(request.JobId, key, exclusionTable);
                throw;
            }

            try
            {
                // The returned task is not awaited, so the catch below only covers Task.Run
                // failing to schedule the work. In that case RunChain never runs, so the slot and
                // the admission are given back here.
                Task.Run(() =>
                    RunChain(request, job, key, executors, exclusionTable, semaphore,
                             deleteRequest, alertTopic, cancellationToken));
            }
            catch
            {
                semaphore.Release();
                UndoAdmission(request.JobId, key, exclusionTable);
                throw;
            }
        }

        /// <summary>
        /// A keyless job holds only a reservation, so releasing its job id is enough. A keyed job
        /// was admitted under its key and is undone through the table with both values.
        /// </summary>
        static void UndoAdmission(
            Guid jobId,
            ExclusionKeyId? key,
            ExclusionTable exclusionTable)
        {
            if (!key.HasValue)
            {
                exclusionTable.Release(jobId);
                return;
            }

            exclusionTable.Undo(jobId, key.Value);
        }

        /// <summary>
        /// Runs the admitted job. For a keyed job it then keeps asking the table for the next
        /// parked request of the same key and runs it on the same thread and slot. The loop stops
        /// when nothing is handed over or cancellation is requested. currentJobId always names the
        /// request whose reservation the chain holds.
        /// </summary>
        static void RunChain(
            JobRequest request,
            JobInfo job,
            ExclusionKeyId? key,
            Dictionary<short, Func<uint, string, SEID, CancellationToken, JobResult>> executors,
            ExclusionTable exclusionTable,
            SemaphoreSlim semaphore,
            Action<JobRequest> deleteRequest,
            IActiveAlertTopic alertTopic,
            CancellationToken cancellationToken)
        {
            Guid currentJobId = request.JobId;
            // Tells the catch whether the chain still holds an admission under the key. It starts
            // true only for keyed jobs, so key.Value in the catch is read only when a key exists.
            bool bCurrentJobIsAdmitted = key.HasValue;
            // Counts handed-over requests whose job could not be read; the finally reports them
            // once.
            int unreadJobs = 0;

            try
            {
                // Run catches the job's own failures. Exceptions that reach the catch below
                // therefore come from outside the executor, such as the table calls or the discard
                // step.
                Run(request, job, executors[(short)job.OperationType], deleteRequest, cancellationToken);

                // A keyless job has nothing parked behind it, so it just releases its reservation.
                if (!key.HasValue)
                {
                    exclusionTable.Release(currentJobId);
                    return;
                }

                while (true)
                {
                    // On cancellation, parked requests of this key are not run here and their
                    // request files are not deleted.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        exclusionTable.Release(currentJobId);
                        return;
                    }

                    // Cleared before the hand-off, so an exception from TryHandOff does not lead
                    // to Fault in the catch.
                    bCurrentJobIsAdmitted = false;

                    // When no request is handed over, the chain ends here without calling Release
                    // itself.
                    if (!exclusionTable.TryHandOff(
                            currentJobId, key.Value, out JobRequest nextRequest))
                    {
                        return;
                    }

                    bCurrentJobIsAdmitted = true;

                    var previousJobId = currentJobId;
                    currentJobId = nextRequest.JobId;

                    mLog.InfoFormat(
                        "Job {0} hands its slot to the parked job {1} of key {2}",
                        previousJobId,
                        nextRequest.JobId,
                        key.Value);

                    // A failed read keeps the request file. The continue still goes through the
                    // cancellation check and TryHandOff using this request's id, so the chain
                    // moves past it.
                    if (!TryReadJob(nextRequest, out JobInfo nextJob))
                    {
                        // Parked request file is kept,
                        // it will be re queued on the next server start
                        unreadJobs++;
                        continue;
                    }

                    // Handed-over requests get the same checks as in ExecuteAsync, since the
                    // stored job may have changed while the request was parked.
                    if (DiscardIfNotRunnable(nextRequest, nextJob, executors, deleteRequest))
                        continue;

                    Run(
                        nextRequest,
                        nextJob,
                        executors[(short)nextJob.OperationType],
                        deleteRequest,
                        cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // Fault takes only the key and returns how many jobs it dropped, and that count
                // goes into the report. It is called only while the chain holds an admission, for
                // example when the discard step throws after a hand-off.
                int droppedJobs = bCurrentJobIsAdmitted
                    ? exclusionTable.Fault(key.Value)
                    : 0;

                ReportChainFailure(currentJobId, key, droppedJobs, ex, alertTopic);
            }
            finally
            {
                // ReportUnreadJobs cannot throw, so the slot is released on every exit from the
                // try and the next waiting ExecuteAsync can start.
                ReportUnreadJobs(key, unreadJobs, alertTopic);
                semaphore.Release();
            }
        }

        /// <summary>
        /// Marks the job started, runs its executor, stores Completed or Failed with the executor's
        /// text and code, and then deletes the request. A job that fails by exception is stored as
        /// Failed and its request is deleted too, so it is not retried on restart.
        /// </summary>
        static void Run(
            JobRequest request,
            JobInfo job,
            Func<uint, string, SEID, CancellationToken, JobResult> executor,
            Action<JobRequest> deleteRequest,
            CancellationToken cancellationToken)
        {
            IJobStore jobStore = JobStoreFactory.Get();

            try
            {
                // A chain cancelled between jobs stops here, before the job is marked started.
                cancellationToken.ThrowIfCancellationRequested();

                jobStore.UpdateJobStarted(request.OrganizationId, request.JobId);

                JobResult result = DoRun(
                    request.OrganizationId, job.Owner, job.Parameters, executor, cancellationToken);

                // If storing the result throws after the executor ran, the general catch below
                // marks the job failed instead.
                jobStore.UpdateJobFinished(
                    request.OrganizationId,
                    request.JobId,
                    result.Succeeded ? JobStatus.Completed : JobStatus.Failed,
                    result.ResultOrError,
                    result.ResultStatusCode);

                deleteRequest(request);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only a cancellation of the server's own token lands here, and the request file
                // is kept so the next start queues the job again. An OperationCanceledException
                // from any other source fails the job in the next catch.
                mLog.InfoFormat("Job {0}@{1} was cancelled", request.JobId, request.OrganizationId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Job {0}@{1} failed with error: {2}{3}{4}",
                    request.JobId,
                    request.OrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                // SetJobAsFailed catches store errors, so the delete is still attempted and the
                // failed job is not retried.
                SetJobAsFailed(request.OrganizationId, request.JobId, ex.Message, jobStore);
                deleteRequest(request);
            }
        }

        /// <summary>
        /// Returns true when the request has been dealt with and must not run. A missing job, or
        /// one already Completed or Failed, only has its request deleted; a type with no executor
        /// is marked failed first. A repeated request for a job that already ran, as the disk
        /// replay can produce, ends here.
        /// </summary>
        static bool DiscardIfNotRunnable(
            JobRequest request,
            JobInfo job,
            Dictionary<short, Func<uint, string, SEID, CancellationToken, JobResult>> executors,
            Action<JobRequest> deleteRequest)
        {
            if (job == null)
            {
                mLog.ErrorFormat(
                    "Job {0}@{1} doesn't exist",
                    request.JobId,
                    request.OrganizationId);

                deleteRequest(request);
                return true;
            }

            if (job.Status == JobStatus.Completed ||
                job.Status == JobStatus.Failed)
            {
                mLog.WarnFormat(
                    "Job {0}@{1} already executed ({2})",
                    request.JobId,
                    request.OrganizationId,
                    job.Status);

                deleteRequest(request);
                return true;
            }

            if (executors.ContainsKey((short)job.OperationType))
                return false;

            FailJob(
                request,
                string.Format(
                    "Cannot execute job {0}@{1} because type {2} is not registered",
                    request.JobId,
                    request.OrganizationId,
                    job.OperationType),
                deleteRequest);

            return true;
        }

        /// <summary>
        /// Pairs the organization id with the long value that the callback derives from the
        /// parameters. A callback that returns false or throws gives false, and ExecuteAsync then
        /// fails the job.
        /// </summary>
        static bool TryCalculateExclusionKey(
            JobRequest request,
            JobInfo job,
            TryGetExclusionKey tryGetExclusionKey,
            out ExclusionKeyId key)
        {
            key = default(ExclusionKeyId);

            try
            {
                if (!tryGetExclusionKey(job.Parameters, out long keyValue))
                    return false;

                key = new ExclusionKeyId(request.OrganizationId, keyValue);
                return true;
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Calculating the exclusion key of job {0}@{1} failed: {2}{3}{4}",
                    request.JobId,
                    request.OrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Returns true even when the store yields null; DiscardIfNotRunnable handles that case.
        /// Only a read that throws returns false, and the request file is then kept.
        /// </summary>
        static bool TryReadJob(JobRequest request, out JobInfo job)
        {
            try
            {
                job = JobQueryFactory.Get().GetJobInfo(request.OrganizationId, request.JobId);
                return true;
            }
            catch (Exception ex)
            {
                job = null;

                mLog.ErrorFormat(
                    "Job {0}@{1} could not be read, its request file is kept and will be queued again on the next server start. Error: {2}{3}{4}",
                    request.JobId,
                    request.OrganizationId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                return false;
            }
        }

        /// <summary>
        /// Logs the message, stores it as the job's Failed result and deletes the request, so the
        /// job is not tried again.
        /// </summary>
        static void FailJob(
            JobRequest request,
            string message,
            Action<JobRequest> deleteRequest)
        {
            mLog.Error(message);

            SetJobAsFailed(
                request.OrganizationId,
                request.JobId,
                message,
                JobStoreFactory.Get());

            deleteRequest(request);
        }

        /// <summary>
        /// A droppedJobs of 0 adds nothing to the text; 3, for example, adds a sentence saying 3
        /// parked jobs of the key run on the next start. The whole report is guarded so that a
        /// failing log or alert cannot throw out of RunChain's catch.
        /// </summary>
        static void ReportChainFailure(
            Guid jobId,
            ExclusionKeyId? key,
            int droppedJobs,
            Exception ex,
            IActiveAlertTopic alertTopic)
        {
            try
            {
                string droppedMessage = droppedJobs == 0
                    ? string.Empty
                    : string.Format(
                        " {0} parked jobs of key {1} will run on the next server start.",
                        droppedJobs,
                        key);

                mLog.ErrorFormat(
                    "Running job {0} failed unexpectedly.{1} Error: {2}{3}{4}",
                    jobId,
                    droppedMessage,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);

                alertTopic.Error(
                    "Running job {0} failed unexpectedly.{1} Error: {2}",
                    jobId,
                    droppedMessage,
                    ex.Message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Alert failures are swallowed because this runs in RunChain's finally before
        /// semaphore.Release, and an exception here would skip that release.
        /// </summary>
        static void ReportUnreadJobs(
            ExclusionKeyId? key,
            int unreadJobs,
            IActiveAlertTopic alertTopic)
        {
            if (unreadJobs == 0)
                return;

            try
            {
                alertTopic.Error(
                    "{0} parked jobs of key {1} could not be read, they will run on the next server start",
                    unreadJobs,
                    key);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a 60-minute internal management token from the owner's data, with a call context
        /// for the organization and a call-log entry. All of these are torn down in the finally,
        /// even when the executor throws. The executor receives the new token, not the stored
        /// owner.
        /// </summary>
        static JobResult DoRun(
            uint orgId,
            SEID user,
            string parameters,
            Func<uint, string, SEID, CancellationToken, JobResult> executor,
            CancellationToken cancellationToken)
        {
            int startTick = Environment.TickCount;
            PlasticPipe.Server.PlasticMethodCall call = CallLog.StartJobMethod();

            try
            {
                string orgName = Organizations.GetOrganizationNameFromId(
                    Organizations.GetIfConfigured(), orgId);

                user = SecurityManager.SecurityFactory.CreateTokenForInternalManagementCall(
                    user.Data,
                    orgName,
                    TimeSpan.FromMinutes(60));

                CmCallContext.Current
                    .SetNewCallContext(orgName, new Credentials(user,
                        ServerConf.Get().GetSEIDWorkingMode()));

                CallLog.RegisterMethodCallOnCurrentThread(call);

                call.SetCurrentUserFromSeid(user);

                // Organization id 0 leaves the call without an organization.
                if (orgId != 0)
                    call.SetOrganization(orgName, orgId);

                return executor(orgId, parameters, user, cancellationToken);
            }
            finally
            {
                CmCallContext.Current.Clean();
                CallLog.UnregisterMethodCallFromCurrentThread();
                // Elapsed milliseconds come from the TickCount difference. Unchecked int
                // subtraction keeps it right across a wrap: a start of int.MaxValue - 5 and an end
                // of int.MinValue + 4 give 10.
                CallLog.EndMethod(
                    call, 0, 0, 0, 0, 0, Environment.TickCount - startTick, 0);
            }
        }

        /// <summary>
        /// Stores Failed with status code 500. Store errors are only logged, so callers can go on
        /// to delete the request.
        /// </summary>
        static void SetJobAsFailed(
            uint orgId,
            Guid jobId,
            string message,
            IJobStore jobStore)
        {
            try
            {
                jobStore.UpdateJobFinished(orgId, jobId, JobStatus.Failed, message, 500);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Failed setting job {0}@{1} as failed: {2}{3}{4}",
                    jobId,
                    orgId,
                    ex.Message,
                    Environment.NewLine,
                    ex.StackTrace);
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("jobs");

        readonly SemaphoreSlim mSemaphore;
        /// <summary>
        /// Executors and key callbacks are keyed by the operation type cast to short, and every
        /// lookup uses the same cast.
        /// </summary>
        readonly Dictionary<short, Func<uint, string, SEID, CancellationToken, JobResult>>
            mExecutors = new Dictionary<short, Func<uint, string, SEID, CancellationToken, JobResult>>();
        readonly Dictionary<short, TryGetExclusionKey>
            mExclusionKeys = new Dictionary<short, TryGetExclusionKey>();
        /// <summary>
        /// Shared by ExecuteAsync and all running chains; it holds the job id reservations and the
        /// per-key admissions.
        /// </summary>
        readonly ExclusionTable mExclusionTable = new ExclusionTable();
    }
}
