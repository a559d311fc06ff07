/*
 * Runs two pools of background workers, metadata workers and data workers, that both drain the
 * queue exposed by IncomingOrganization.Queue. Each worker takes the next organization, runs its
 * processor on it, and then marks it either finished or cancelled on the queue. Start and
 * StopAsync are serialized by a single-slot semaphore, and the cancellation token source doubles
 * as the running flag: it is non-null only while workers are running. StopAsync cancels the shared
 * token, waits for every worker task, and then resets the state so that Start can run again. A
 * worker ends when cancellation is requested, when the queue has nothing to hand out, or after an
 * error outside its per-organization handling.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    public sealed class IncomingOrganizationService
    {
        public IncomingOrganizationService(
            IncomingOrganization incomingOrganization,
            ProcessIncomingOrganizationMetadata processIncomingOrganizationMetadata,
            ProcessIncomingOrganizationData processIncomingOrganizationData)
        {
            mIncomingOrganization = incomingOrganization;
            mProcessIncomingOrganizationMetadata = processIncomingOrganizationMetadata;
            mProcessIncomingOrganizationData = processIncomingOrganizationData;
        }

        public void Start(
            int metadataDegreeOfParallelism,
            int dataDegreeOfParallelism)
        {
            // Uses the same semaphore as StopAsync, so a start cannot interleave with a stop that
            // is still waiting for workers.
            mLifecycleSemaphore.Wait();
            try
            {
                // A second Start while running does nothing, instead of adding a second set of
                // pools.
                if (mCancelTokenSource != null)
                {
                    mLog.Debug("OutgoingOrganizationService already started.");
                    return;
                }

                // Created before any worker, so all workers of both pools share this one token,
                // which StopAsync cancels.
                mCancelTokenSource = new CancellationTokenSource();

                mLog.DebugFormat(
                    "Starting {0} metadata workers",
                    metadataDegreeOfParallelism);
                // A zero or negative count starts no workers of that kind. For example, Start(2,
                // 3) starts metadata workers 0 and 1 and data workers 0, 1 and 2. Ids restart for
                // each pool, and the separate loggers tell the pools apart.
                for (int i = 0; i < metadataDegreeOfParallelism; i++)
                {
                    IncomingOrganizationMetadataServiceWorker worker =
                        new IncomingOrganizationMetadataServiceWorker(
                            mIncomingOrganization,
                            mProcessIncomingOrganizationMetadata,
                            workerId: i);

                    // StartNew with an async lambda yields a Task<Task>. Unwrap gives a task that
                    // completes only when RunAsync itself ends, so StopAsync's WhenAll waits for
                    // the whole loop and not just the first await. If the token is already
                    // cancelled before scheduling, the task ends cancelled, and StopAsync ignores
                    // that.
                    mWorkerTasks.Add(Task.Factory.StartNew(
                        () => worker.RunAsync(mCancelTokenSource.Token),
                        mCancelTokenSource.Token,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Current).Unwrap());
                }

                mLog.DebugFormat(
                    "Starting {0} data workers", dataDegreeOfParallelism);
                for (int i = 0; i < dataDegreeOfParallelism; i++)
                {
                    IncomingOrganizationDataServiceWorker worker =
                        new IncomingOrganizationDataServiceWorker(
                            mIncomingOrganization,
                            mProcessIncomingOrganizationData,
                            workerId: i);

                    // Same launch pattern as the metadata pool, adding to the same task list.
                    mWorkerTasks.Add(Task.Factory.StartNew(
                        () => worker.RunAsync(mCancelTokenSource.Token),
                        mCancelTokenSource.Token,
                        TaskCreationOptions.LongRunning,
                        TaskScheduler.Current).Unwrap());
                }
            }
            finally
            {
                // Released in finally so that an exception while starting workers does not leave
                // every later Start or StopAsync blocked.
                mLifecycleSemaphore.Release();
            }
        }

        public async Task StopAsync()
        {
            // Waits asynchronously, so the caller's thread is not held while another Start or
            // StopAsync owns the semaphore.
            await mLifecycleSemaphore.WaitAsync();
            try
            {
                // Null means the service was never started or has already been stopped, so
                // repeated calls are no-ops.
                if (mCancelTokenSource == null)
                {
                    mLog.Debug(
                        "IncomingOrganizationService already stopped.");
                    return;
                }

                // Workers see this between organizations through the loop check, and during work
                // through the token passed into the queue and processor calls.
                mCancelTokenSource.Cancel();

                try
                {
                    // WhenAll completes only after every task has ended, and awaiting it rethrows
                    // only the first exception. A task cancelled before it ran shows up as
                    // OperationCanceledException, which is swallowed below.
                    await Task.WhenAll(mWorkerTasks);
                }
                catch (OperationCanceledException) { }
                catch (Exception e)
                {
                    // Other exceptions are logged and not rethrown, so StopAsync still returns
                    // normally and the cleanup below runs.
                    mLog.ErrorFormat(
                        "IncomingOrganizationService threw an error " +
                        "({0}) when stopping: {1}",
                        e.GetType(), e.Message);
                    if (e.InnerException != null)
                        mLog.DebugFormat(
                            "Inner message: {0}", e.InnerException.Message);
                    mLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine, e.StackTrace);
                }
                finally
                {
                    // Runs on every path through the wait. By now every worker task has ended, so
                    // no worker still reads the token, and the service returns to the stopped
                    // state it can start from again.
                    mCancelTokenSource.Dispose();
                    mCancelTokenSource = null;
                    // Clearing the list stops a later StopAsync from awaiting tasks left over from
                    // an earlier run.
                    mWorkerTasks.Clear();
                }
            }
            finally
            {
                mLifecycleSemaphore.Release();
            }
        }

        static readonly Codice.LogWrapper.ILog mLog =
            Codice.LogWrapper.LogManager.GetLogger(
                "IncomingOrganizationService");

        /// <summary>
        /// Read and written only while mLifecycleSemaphore is held. Null means stopped.
        /// </summary>
        private CancellationTokenSource mCancelTokenSource;
        private readonly IncomingOrganization mIncomingOrganization;
        private readonly ProcessIncomingOrganizationMetadata
            mProcessIncomingOrganizationMetadata;
        private readonly ProcessIncomingOrganizationData
            mProcessIncomingOrganizationData;
        /// <summary>
        /// Holds the tasks of both pools so that StopAsync can await them together.
        /// </summary>
        private readonly List<Task> mWorkerTasks = new();
        /// <summary>
        /// A count of 1 with a maximum of 1 makes this an async-capable mutex for Start and
        /// StopAsync.
        /// </summary>
        private readonly SemaphoreSlim mLifecycleSemaphore = new(1, 1);

        private class IncomingOrganizationMetadataServiceWorker
        {
            internal IncomingOrganizationMetadataServiceWorker(
                IncomingOrganization incomingOrganization,
                ProcessIncomingOrganizationMetadata
                    processIncomingOrganizationMetadata,
                int workerId)
            {
                mIncomingOrganization = incomingOrganization;
                mProcessIncomingOrganizationMetadata = processIncomingOrganizationMetadata;
                mWorkerId = workerId;
            }

            /// <summary>
            /// Loops until cancelled or the queue is empty. Each organization it takes ends in a
            /// FinishProcessing or a CancelProcessing call on the queue, unless the Cancel call
            /// itself throws.
            /// </summary>
            internal async Task RunAsync(CancellationToken cancellationToken)
            {
                try
                {
                    // Runs inside the outer try, so a cancellation while waiting here ends the
                    // worker quietly through the OperationCanceledException catch.
                    await WaitForSingleRunningInstance.TryWaitAsync(
                        new GetRunningInstances(), cancellationToken);

                    // The token is only checked here once per organization. Stopping in the middle
                    // of an organization depends on ProcessAsync observing the token.
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        QueuedOrganization next =
                            await mIncomingOrganization.Queue.TryStartProcessingNextOrganizationMetadataAsync(
                                cancellationToken);
                        // An empty queue ends this worker permanently, because it does not poll
                        // again. Organizations queued later wait until the service is stopped and
                        // started again.
                        if (next == null)
                        {
                            mMetadataLog.DebugFormat(
                                "[worker {0}] No organization to process. Exiting...",
                                mWorkerId);
                            return;
                        }

                        mMetadataLog.DebugFormat(
                            "[worker {0}] Processing organization {1}",
                            mWorkerId,
                            next.OrganizationId);

                        try
                        {
                            // If either ProcessAsync or the Finish call throws, control reaches
                            // the catch below, and the organization is cancelled instead of
                            // finished.
                            await mProcessIncomingOrganizationMetadata.ProcessAsync(
                                next.OrganizationId,
                                next.OperationId,
                                cancellationToken);
                            mIncomingOrganization.Queue.FinishProcessingOrganizationMetadata(
                                next.OrganizationId);
                        }
                        catch (Exception e)
                        {
                            // Catching here keeps the loop running, so one failing organization
                            // does not stop the worker. An OperationCanceledException raised by
                            // ProcessAsync also lands here instead of in the outer catch, and the
                            // loop condition then ends the worker.
                            mMetadataLog.ErrorFormat(
                                "[worker {0}] Error processing organization {1}: {2}",
                                mWorkerId,
                                next.OrganizationId,
                                e.Message);
                            mMetadataLog.DebugFormat(
                                "StackTrace:{0}{1}",
                                Environment.NewLine,
                                e.StackTrace);

                            // hasErrors is false once shutdown has been requested and true
                            // for an ordinary processing error.
                            mIncomingOrganization.Queue.CancelProcessingOrganizationMetadata(
                                next.OrganizationId,
                                hasErrors: !cancellationToken.IsCancellationRequested);
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Reached by failures in the wait, the queue calls or the Cancel call. The
                    // worker is not restarted, and its task completes without a fault because the
                    // exception is not rethrown.
                    mMetadataLog.ErrorFormat(
                        "IncomingOrganizationServiceWorker is going to exit. Error: {0}",
                        ex.Message);
                    mMetadataLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);
                }
                finally
                {
                    // Logged on every exit path, including the empty-queue return.
                    mMetadataLog.DebugFormat(
                        "[worker {0}] Exiting...",
                        mWorkerId);
                }
            }

            private readonly IncomingOrganization mIncomingOrganization;
            private readonly ProcessIncomingOrganizationMetadata
                mProcessIncomingOrganizationMetadata;
            private readonly int mWorkerId;

            static readonly Codice.LogWrapper.ILog mMetadataLog =
                Codice.LogWrapper.LogManager.GetLogger(
                    "IncomingOrganizationMetadataServiceWorker");
        }

        private class IncomingOrganizationDataServiceWorker
        {
            internal IncomingOrganizationDataServiceWorker(
                IncomingOrganization incomingOrganization,
                ProcessIncomingOrganizationData
                    processIncomingOrganizationData,
                int workerId)
            {
                mIncomingOrganization = incomingOrganization;
                mProcessIncomingOrganizationData = processIncomingOrganizationData;
                mWorkerId = workerId;
            }

            /// <summary>
            /// Same loop and error handling as the metadata worker, but it uses the queue's data
            /// methods and the data processor.
            /// </summary>
            internal async Task RunAsync(CancellationToken cancellationToken)
            {
                try
                {
                    await WaitForSingleRunningInstance.TryWaitAsync(
                        new GetRunningInstances(), cancellationToken);

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        QueuedOrganization next =
                            await mIncomingOrganization.Queue.TryStartProcessingNextOrganizationDataAsync(
                                cancellationToken);
                        // As with metadata, an empty data queue ends this worker until the service
                        // is restarted.
                        if (next == null)
                        {
                            mDataLog.DebugFormat(
                                "[worker {0}] No organization to process. Exiting...",
                                mWorkerId);
                            return;
                        }

                        mDataLog.DebugFormat(
                            "[worker {0}] Processing organization {1}",
                            mWorkerId,
                            next.OrganizationId);

                        try
                        {
                            // A throw from ProcessAsync or from FinishProcessingOrganizationData
                            // leads to CancelProcessingOrganizationData below.
                            await mProcessIncomingOrganizationData.ProcessAsync(
                                next.OrganizationId,
                                next.OperationId,
                                cancellationToken);
                            mIncomingOrganization.Queue.FinishProcessingOrganizationData(
                                next.OrganizationId);
                        }
                        catch (Exception e)
                        {
                            mDataLog.ErrorFormat(
                                "[worker {0}] Error processing organization {1}: {2}",
                                mWorkerId,
                                next.OrganizationId,
                                e.Message);
                            mDataLog.DebugFormat(
                                "StackTrace:{0}{1}",
                                Environment.NewLine,
                                e.StackTrace);

                            // The hasErrors flag follows the same rule as in the metadata worker.
                            mIncomingOrganization.Queue.CancelProcessingOrganizationData(
                                next.OrganizationId,
                                hasErrors: !cancellationToken.IsCancellationRequested);
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Ends only this data worker; the other workers keep running.
                    mDataLog.ErrorFormat(
                        "IncomingOrganizationServiceWorker is going to exit. Error: {0}",
                        ex.Message);
                    mDataLog.DebugFormat(
                        "StackTrace:{0}{1}",
                        Environment.NewLine,
                        ex.StackTrace);
                }
                finally
                {
                    mDataLog.DebugFormat(
                        "[worker {0}] Exiting...",
                        mWorkerId);
                }
            }

            private readonly IncomingOrganization mIncomingOrganization;
            private readonly ProcessIncomingOrganizationData
                mProcessIncomingOrganizationData;
            private readonly int mWorkerId;

            static readonly Codice.LogWrapper.ILog mDataLog =
                Codice.LogWrapper.LogManager.GetLogger(
                    "IncomingOrganizationDataServiceWorker");
        }
    }
}
