/*
 * Runs the background workers that drain the outgoing metadata queue. Start launches a given
 * number of workers, each looping through three steps: claim the next organization from
 * OutgoingOrganization.Queue, process it with ProcessOutgoingOrganizationMetadata, then mark it
 * finished. On any exception the worker cancels the claim instead, which puts the organization
 * back in the queue. StopAsync cancels the shared token and waits for every worker before clearing
 * state, so Start can run again afterwards. A single-permit semaphore keeps Start and StopAsync
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public sealed class OutgoingOrganizationService
    {
        public OutgoingOrganizationService(
            OutgoingOrganization outgoingOrganization,
            ProcessOutgoingOrganizationMetadata processOutgoingOrganization)
        {
            mOutgoingOrganization = outgoingOrganization;
            mProcessOutgoingOrganization = processOutgoingOrganization;
        }

        /// <summary>
        /// Does nothing if already started, since a non-null token source is the started flag. With
        /// a degreeOfParallelism of zero or less no worker is launched, yet the service still
        /// counts as started until StopAsync.
        /// </summary>
        public void Start(int degreeOfParallelism)
        {
            mLifecycleSemaphore.Wait();

            try
            {
                if (mCancelTokenSource != null)
                {
                    mLog.Debug("OutgoingOrganizationService already started.");
                    return;
                }

                mCancelTokenSource = new CancellationTokenSource();

                mLog.DebugFormat("Starting {0} workers", degreeOfParallelism);

                for (int i = 0; i < degreeOfParallelism; i++)
                {
                    var worker = new OutgoingOrganizationServiceWorker(
                       mOutgoingOrganization, mProcessOutgoingOrganization, i);

                    // StartNew with an async lambda yields a Task<Task>. Unwrap gives a task that
                    // completes only when RunAsync itself finishes, and that is the task StopAsync
                    // waits on. The loop index serves only as the worker id in log lines.
                    mWorkerTasks.Add(Task.Factory.StartNew(
                        () => worker.RunAsync(mCancelTokenSource.Token),
                        mCancelTokenSource.Token,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Current).Unwrap());
                }
            }
            finally
            {
                mLifecycleSemaphore.Release();
            }
        }

        /// <summary>
        /// Waits for the lifecycle semaphore asynchronously, unlike Start, which blocks the calling
        /// thread.
        /// </summary>
        public async Task StopAsync()
        {
            await mLifecycleSemaphore.WaitAsync();

            try
            {
                if (mCancelTokenSource == null)
                {
                    mLog.Debug("OutgoingOrganizationService already stopped.");
                    return;
                }

                mCancelTokenSource.Cancel();

                try
                {
                    // RunAsync catches its own exceptions. A task cancelled before its lambda
                    // started shows up here as OperationCanceledException.
                    await Task.WhenAll(mWorkerTasks);
                }
                catch (OperationCanceledException)
                {
                    // task cancellation is the expected behavior; nothing else to do
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat("OutgoingOrganizationService threw an error ({0}) when stopping: {1}",
                        ex.GetType(),
                        ex.Message);

                    if (ex.InnerException != null)
                        mLog.DebugFormat("Inner message: {0}", ex.InnerException.Message);

                    mLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
                finally
                {
                    // Runs whatever happened above, so the service ends stopped and can be started
                    // again.
                    mCancelTokenSource.Dispose();
                    mCancelTokenSource = null;
                    mWorkerTasks.Clear();
                }
            }
            finally
            {
                mLifecycleSemaphore.Release();
            }
        }

        private class OutgoingOrganizationServiceWorker
        {
            internal OutgoingOrganizationServiceWorker(
                OutgoingOrganization outgoingOrganization,
                ProcessOutgoingOrganizationMetadata processOutgoingOrganization,
                int workerId)
            {
                mOutgoingOrganization = outgoingOrganization;
                mProcessOutgoingOrganization = processOutgoingOrganization;
                mWorkerId = workerId;
            }

            /// <summary>
            /// Awaits WaitForSingleRunningInstance before taking any work, then claims and
            /// processes one organization at a time until cancelled. A null from the queue means
            /// cancellation was observed, so the worker exits.
            /// </summary>
            internal async Task RunAsync(CancellationToken cancellationToken)
            {
                try
                {
                    await WaitForSingleRunningInstance.TryWaitAsync(
                        new GetRunningInstances(), cancellationToken);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var next = await mOutgoingOrganization.Queue
                            .TryStartProcessingNextOrganizationMetadataAsync(cancellationToken);

                        if (next == null)
                        {
                            mWorkerLog.DebugFormat(
                                "[worker {0}] No organizations to process. Exiting...", mWorkerId);

                            return;
                        }

                        mWorkerLog.DebugFormat(
                            "[worker {0}] Processing organization {1}",
                            mWorkerId,
                            next.OrganizationId);

                        try
                        {
                            // Finish runs only after ProcessAsync completes without throwing. Any
                            // exception goes to the catch below, including an
                            // OperationCanceledException raised during shutdown, and the
                            // organization is put back as Queued with a new error time, so it
                            // waits out the cooldown before being picked again.
                            await mProcessOutgoingOrganization
                                .ProcessAsync(next.OrganizationId, next.Goal, cancellationToken);

                            mOutgoingOrganization.Queue
                                .FinishProcessingOrganizationMetadata(next.OrganizationId);
                        }
                        catch (Exception ex)
                        {
                            mWorkerLog.ErrorFormat("[worker {0}] Error processing organization {1}: {2}",
                                mWorkerId,
                                next.OrganizationId,
                                ex.Message);

                            mWorkerLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);

                            // Also clears the claim, so the organization does not stay in this
                            // process's in-progress set.
                            mOutgoingOrganization.Queue
                                .CancelProcessingOrganizationMetadata(next.OrganizationId);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // task cancellation is the expected behavior; nothing else to do
                }
                catch (Exception ex)
                {
                    // Any other exception ends only this worker: the other workers keep running,
                    // and the service still counts as started.
                    mWorkerLog.ErrorFormat(
                        "OutgoingOrganizationServiceWorker is going to exit. Error: {0}",
                        ex.Message);

                    mWorkerLog.DebugFormat("StackTrace:{0}{1}", Environment.NewLine, ex.StackTrace);
                }
                finally
                {
                    mWorkerLog.DebugFormat("[worker {0}] Exiting...", mWorkerId);
                }
            }

            readonly OutgoingOrganization mOutgoingOrganization;
            readonly ProcessOutgoingOrganizationMetadata mProcessOutgoingOrganization;
            readonly int mWorkerId;
        }

        static readonly ILog mLog = LogManager.GetLogger("OutgoingOrganizationService");

        /// <summary>
        /// Non-null exactly while the service is started.
        /// </summary>
        CancellationTokenSource mCancelTokenSource;

        readonly OutgoingOrganization mOutgoingOrganization;
        readonly ProcessOutgoingOrganizationMetadata mProcessOutgoingOrganization;

        /// <summary>
        /// Single permit, used as a lock that can also be awaited.
        /// </summary>
        readonly SemaphoreSlim mLifecycleSemaphore = new SemaphoreSlim(1, 1);
        readonly List<Task> mWorkerTasks = new List<Task>();

        static readonly ILog mWorkerLog = LogManager.GetLogger("OutgoingOrganizationServiceWorker");
    }
}
