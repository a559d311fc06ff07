/*
 * Keeps the durable state for organizations arriving from another node and schedules their
 * processing in two stages, metadata then data. An enqueue request is checked, recorded in a
 * per-organization JSON info file, and appended to the metadata queue, which is held with the data
 * and cleanup queues in one shared JSON queues file. Workers await a stage's semaphore, take the
 * highest-priority entry that this instance is not already running, and later call Finish or
 * Cancel. Finish moves the entry to the next stage or drops it; Cancel puts it back, possibly
 * behind a cooldown. A queue lock guards the queues file, the in-memory in-progress sets and the
 * permit top-ups, while a per-organization lock guards info files. Storage credentials are cached
 * per source node in a third file under their own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Codice.Utils;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    /// <summary>
    /// Bundles the incoming queue, the credentials cache and locked access to the per-organization
    /// info files. The same per-organization lock and info-file accessor are shared between this
    /// class's Read, Write and AddHistory and the queue's enqueue path, so both sides are
    /// serialized for one organization id.
    /// </summary>
    public sealed class IncomingOrganization
    {
        /// <summary>
        /// Storage for one info record per organization id. The default implementation returns null
        /// when no file exists, and the enqueue path treats null as an organization never seen
        /// before.
        /// </summary>
        public interface IIncomingOrganizationInfoFile
        {
            IncomingOrganizationInfo Read(uint orgId);

            void Write(uint orgId, IncomingOrganizationInfo orgInfo);
        }

        /// <summary>
        /// Storage for the single document holding all three queues. Every caller substitutes an
        /// empty IncomingOrganizationQueues when Read returns null, so a missing file behaves as
        /// empty queues.
        /// </summary>
        public interface IIncomingOrganizationQueuesFile
        {
            IncomingOrganizationQueues Read();

            void Write(IncomingOrganizationQueues organizationQueues);
        }

        /// <summary>
        /// Storage for the cache that maps source node names to storage credentials. A null from
        /// Read is treated as an empty cache.
        /// </summary>
        public interface ICredentialsCacheFile
        {
            CredentialsCache Read();

            void Write(CredentialsCache credentialsCache);
        }

        /// <summary>
        /// Runs the two-stage pipeline over the persisted queues. The queues file is re-read under
        /// mQueueLock on every call instead of being cached, so each decision is based on the last
        /// written state.
        /// </summary>
        public sealed class IncomingQueue
        {
            /// <summary>
            /// Outcome of EnqueueForMetadataProcessing. Only Enqueued comes with writes to the
            /// files and a released permit; every other value leaves the queues and info files
            /// unchanged.
            /// </summary>
            public enum EnqueueResult
            {
                Enqueued,
                OrganizationAlreadyExists,
                OrganizationAlreadyInQueue,
                SourceNodeMismatch,
                OrganizationNotInProgress,
                OrganizationNotSynced
            }

            /// <summary>
            /// Carries everything needed to create or refresh an organization's info record and its
            /// queue entry.
            /// </summary>
            public sealed class EnqueueRequest
            {
                public sealed class StorageData
                {
                    public enum StorageProvider
                    {
                        Google,
                        Azure,
                        Amazon,
                        Tencent
                    }

                    public string BucketName { get; set; }

                    public string ServerId { get; set; }

                    public StorageProvider Provider { get; set; }

                    /// <summary>
                    /// Copied unchanged into the credentials cache entry for the source node.
                    /// </summary>
                    public string Base64Credentials { get; set; }
                }

                public uint OrganizationId { get; set; }

                public string UnityOrganizationId { get; set; }

                public string OrganizationName { get; set; }

                public string SourceNodeName { get; set; }

                public string SourceNodeUri { get; set; }

                public string MetadataBundleBlobKey { get; set; }

                /// <summary>
                /// Sync is the only goal accepted for an organization with no info file. Move is
                /// accepted only when the existing record's status is Synced.
                /// </summary>
                public QueuedOrganizationGoal Goal { get; set; }

                /// <summary>
                /// BuildCredentialsForCache reads Provider from this object once validation passes,
                /// so a null Storage ends in a NullReferenceException at that point, before any
                /// queue write.
                /// </summary>
                public StorageData Storage { get; set; }
            }

            /// <summary>
            /// Guards the queues file, both in-progress sets and the semaphore top-ups. It is taken
            /// alone by the start, finish and cancel methods, and taken after the per-organization
            /// lock during enqueue.
            /// </summary>
            private readonly ILock mQueueLock;

            /// <summary>
            /// Shared with the outer class. RunWithResourceLockingForOrganization always takes it
            /// before mQueueLock.
            /// </summary>
            private readonly ILockPerOrganization mIncomingOrganizationInfoLock;
            private readonly IOrganizationExists mOrganizationExists;
            private readonly IIncomingOrganizationInfoFile mIncomingOrgInfoFile;
            private readonly IIncomingOrganizationQueuesFile mIncomingOrgQueuesFile;
            private readonly SourceNodeCredentials mSourceNodeCredentials;
            /// <summary>
            /// Used twice: by the priority comparer, and as the minimum delay after LastErrorDate
            /// before an entry may start again.
            /// </summary>
            private readonly TimeSpan mCooldownPeriodToAllowRetryingAfterAnError;

            /// <summary>
            /// Organization ids handed to a metadata worker by this instance and not yet finished
            /// or cancelled. Start skips these ids. Finish and Cancel remove the id before anything
            /// else, so the id is cleared even if the queue entry has gone.
            /// </summary>
            private readonly HashSet<uint> mInMetadataProgress;
            private readonly HashSet<uint> mInDataProgress;

            /// <summary>
            /// Permit counts that roughly track how many entries in each stage are waiting, so
            /// workers can await new work without polling the file. The maximum of Int32.MaxValue
            /// keeps Release from hitting the semaphore's ceiling.
            /// </summary>
            private readonly SemaphoreSlim mOrgsInMetadataQueue;
            private readonly SemaphoreSlim mOrgsInDataQueue;

            internal IncomingQueue(
                ILock queuesLock,
                ILockPerOrganization incomingOrganizationInfoLock,
                IOrganizationExists organizationExists,
                IIncomingOrganizationInfoFile incomingOrganizationInfoFile,
                IIncomingOrganizationQueuesFile incomingOrganizationQueuesFile,
                SourceNodeCredentials sourceNodeCredentials,
                int initialMetadataQueueLength,
                int initialDataQueueLength,
                TimeSpan cooldownPeriodToAllowRetryingAfterAnError)
            {
                mQueueLock = queuesLock;

                mIncomingOrganizationInfoLock = incomingOrganizationInfoLock;
                mOrganizationExists = organizationExists;
                mIncomingOrgInfoFile = incomingOrganizationInfoFile;
                mIncomingOrgQueuesFile = incomingOrganizationQueuesFile;
                mSourceNodeCredentials = sourceNodeCredentials;
                mCooldownPeriodToAllowRetryingAfterAnError = cooldownPeriodToAllowRetryingAfterAnError;

                mInMetadataProgress = new HashSet<uint>();
                mInDataProgress = new HashSet<uint>();

                // A floor of one lets the first worker wake and read the file once even when
                // nothing is queued. For example, a persisted length of 0 gives one permit; the
                // worker wakes, finds no entry, and waits again.
                initialMetadataQueueLength = Math.Max(1, initialMetadataQueueLength);
                initialDataQueueLength = Math.Max(1, initialDataQueueLength);

                mOrgsInMetadataQueue = new SemaphoreSlim(initialMetadataQueueLength, Int32.MaxValue);
                mOrgsInDataQueue = new SemaphoreSlim(initialDataQueueLength, Int32.MaxValue);
            }

            /// <summary>
            /// Reads the persisted queue lengths under the queue lock so construction can seed the
            /// semaphores. A missing file yields 0 for all three lengths.
            /// </summary>
            internal static void GetInitialQueueLengths(
                ILock queuesLock,
                IIncomingOrganizationQueuesFile incomingOrganizationQueuesFile,
                out int metadataQueueLength,
                out int dataQueueLength,
                out int cleanupQueueLength)
            {
                queuesLock.Acquire();
                try
                {
                    IncomingOrganizationQueues queues = incomingOrganizationQueuesFile.Read() ?? new IncomingOrganizationQueues();
                    metadataQueueLength = queues.MetadataQueue.Count;
                    dataQueueLength = queues.DataQueue.Count;
                    cleanupQueueLength = queues.CleanupQueue.Count;
                }
                finally
                {
                    queuesLock.Release();
                }
            }

            /// <summary>
            /// Checks, in order, whether the organization exists on the server by id or by name,
            /// then whether it is in any queue, then whether an info file exists. Only the last two
            /// checks run under the per-organization and queue locks. The presence of an info file
            /// decides between a first enqueue and a re-enqueue.
            /// </summary>
            public EnqueueResult EnqueueForMetadataProcessing(EnqueueRequest request)
            {
                // Organization already present in the server: don't even take the resource lock.
                if (mOrganizationExists.ExistsWithId(request.OrganizationId) ||
                    mOrganizationExists.ExistsWithName(request.OrganizationName))
                {
                    return EnqueueResult.OrganizationAlreadyExists;
                }

                return RunWithResourceLockingForOrganization(request.OrganizationId, () =>
                {
                    // Re-read inside both locks, so the duplicate check below sees entries written
                    // by any caller that held the queue lock before.
                    IncomingOrganizationQueues queues = mIncomingOrgQueuesFile.Read() ?? new IncomingOrganizationQueues();

                    // Organization processing is in progress (metadata or data)
                    if (queues.MetadataQueue.Any(org => org.OrganizationId == request.OrganizationId) ||
                        queues.DataQueue.Any(org => org.OrganizationId == request.OrganizationId) ||
                        queues.CleanupQueue.Any(org => org.OrganizationId == request.OrganizationId))
                    {
                        return EnqueueResult.OrganizationAlreadyInQueue;
                    }

                    // Read while the per-organization lock is held, so the record cannot change
                    // between this check and the write in the chosen enqueue path.
                    IncomingOrganizationInfo orgInfo = mIncomingOrgInfoFile.Read(request.OrganizationId);

                    if (orgInfo != null)
                    {
                        return EnqueueOrReenqueueOrganization(queues, orgInfo, request);
                    }
                    else
                    {
                        return EnqueueNewOrganization(queues, request);
                    }
                });
            }

            /// <summary>
            /// Waits for a metadata permit, then tries to claim the next entry. It returns the
            /// claimed entry with Status set to Processing and the id added to mInMetadataProgress.
            /// It returns null only when cancellation is seen at the loop check. A cancellation
            /// that arrives while awaiting surfaces as an OperationCanceledException from
            /// WaitAsync. The caller must end each returned entry with
            /// FinishProcessingOrganizationMetadata or CancelProcessingOrganizationMetadata, or the
            /// id stays excluded from selection.
            /// </summary>
            public async Task<QueuedOrganization> TryStartProcessingNextOrganizationMetadataAsync(
                CancellationToken cancellationToken)
            {
                // Created before the loop so that every iteration awaits exactly one pending wait,
                // and each continue replaces it with a fresh one.
                Task waitTask = mOrgsInMetadataQueue.WaitAsync(cancellationToken);

                while (!cancellationToken.IsCancellationRequested)
                {
                    // Awaited outside the queue lock, so a waiting worker never blocks enqueuers
                    // or other workers.
                    await waitTask;

                    mQueueLock.Acquire();
                    try
                    {
                        IncomingOrganizationQueues queues = mIncomingOrgQueuesFile.Read() ?? new IncomingOrganizationQueues();

                        // The comparer is built with the current time and the cooldown, so the
                        // order can change between calls. The sorted list is persisted only if an
                        // entry is actually started.
                        QueuedOrganizationPriorityComparer comparer = new QueuedOrganizationPriorityComparer(DateTime.UtcNow, mCooldownPeriodToAllowRetryingAfterAnError);
                        queues.MetadataQueue.Sort(comparer);

                        // Entries whose ids are already running in this instance are skipped, so
                        // two workers in one process never receive the same organization.
                        QueuedOrganization nextOrgToProcess = queues.MetadataQueue.FirstOrDefault(o => !mInMetadataProgress.Contains(o.OrganizationId));

                        if (nextOrgToProcess == null)
                        {
                            // the semaphore is >0 but no organization is processable because they're being
                            // processed right now. Wait for the next one so we don't busy wait here.
                            waitTask = mOrgsInMetadataQueue.WaitAsync(cancellationToken);
                            continue;
                        }

                        // If an organization just failed, wait a bit before retrying it
                        if (nextOrgToProcess.LastErrorDate != null)
                        {
                            // Worked example: with a 5-minute cooldown and an error 2 minutes ago,
                            // the next wait times out after 3 minutes. It completes sooner if a
                            // permit is released, and the selection then runs again.
                            TimeSpan timeSinceLastError = DateTime.UtcNow - nextOrgToProcess.LastErrorDate.Value;

                            if (timeSinceLastError < mCooldownPeriodToAllowRetryingAfterAnError)
                            {
                                // The timed WaitAsync overload completes with false on timeout
                                // instead of throwing, so the loop simply re-evaluates the queue.
                                waitTask = mOrgsInMetadataQueue.WaitAsync(mCooldownPeriodToAllowRetryingAfterAnError - timeSinceLastError, cancellationToken);
                                continue;
                            }
                        }

                        // Mutates the entry inside the freshly read list, and the Write below
                        // persists it together with the new sort order.
                        nextOrgToProcess.Status = QueuedOrganizationStatus.Processing;

                        mIncomingOrgQueuesFile.Write(queues);

                        mInMetadataProgress.Add(nextOrgToProcess.OrganizationId);

                        // Permits consumed by earlier iterations that ended in continue are never
                        // given back directly; this restores them. Worked example: 3 queued
                        // entries, 1 running after this claim, and 0 available permits gives 3 -
                        // (1 + 0) = 2 released, so each waiting entry is backed by one permit
                        // again.
                        int missingSemaphoreCount = queues.MetadataQueue.Count -
                            (mInMetadataProgress.Count + mOrgsInMetadataQueue.CurrentCount);
                        if (missingSemaphoreCount > 0)
                        {
                            mOrgsInMetadataQueue.Release(missingSemaphoreCount);
                        }

                        return nextOrgToProcess;
                    }
                    finally
                    {
                        mQueueLock.Release();
                    }
                }

                // Reached only when the token is already cancelled at the loop check.
                return null;
            }

            /// <summary>
            /// Same claim procedure as the metadata method, applied to DataQueue, mInDataProgress
            /// and mOrgsInDataQueue. Its entries arrive only through
            /// FinishProcessingOrganizationMetadata.
            /// </summary>
            public async Task<QueuedOrganization> TryStartProcessingNextOrganizationDataAsync(
                CancellationToken cancellationToken)
            {
                Task waitTask = mOrgsInDataQueue.WaitAsync(cancellationToken);

                while (!cancellationToken.IsCancellationRequested)
                {
                    await waitTask;

                    mQueueLock.Acquire();
                    try
                    {
                        IncomingOrganizationQueues queues = mIncomingOrgQueuesFile.Read() ?? new IncomingOrganizationQueues();

                        QueuedOrganizationPriorityComparer comparer = new QueuedOrganizationPriorityComparer(DateTime.UtcNow, mCooldownPeriodToAllowRetryingAfterAnError);
                        queues.DataQueue.Sort(comparer);

                        // Same selection and permit top-up after a start as the metadata stage.
                        QueuedOrganization nextOrgToProcess = queues.DataQueue.FirstOrDefault(o => !mInDataProgress.Contains(o.OrganizationId));

                        if (nextOrgToProcess == null)
                        {
                            // the semaphore is >0 but no organization is processable because they're being
                            // processed right now. Wait for the next one so we don't busy wait here.
                            waitTask = mOrgsInDataQueue.WaitAsync(cancellationToken);
                            continue;
                        }

                        // If an organization just failed, wait a bit before retrying it
                        if (nextOrgToProcess.LastErrorDate != null)
                        {
                            TimeSpan timeSinceLastError = DateTime.UtcNow - nextOrgToProcess.LastErrorDate.Value;

                            if (timeSinceLastError < mCooldownPeriodToAllowRetryingAfterAnError)
                            {
                                // Timed wait for the remaining cooldown on the data stage; a
                                // timeout completes with false and the loop re-evaluates.
                                waitTask = mOrgsInDataQueue.WaitAsync(mCooldownPeriodToAllowRetryingAfterAnError - timeSinceLastError, cancellationToken);
                                continue;
                            }
                        }

                        nextOrgToProcess.Status = QueuedOrganizationStatus.Processing;

                        mIncomingOrgQueuesFile.Write(queues);

                        mInDataProgress.Add(nextOrgToProcess.OrganizationId);

                        // Same top-up arithmetic as the metadata stage: waiting data entries minus
                        // running ones minus available permits.
                        int missingSemaphoreCount = queues.DataQueue.Count -
                            (mInDataProgress.Count + mOrgsInDataQueue.CurrentCount);
                        if (missingSemaphoreCount > 0)
                        {
                            mOrgsInDataQueue.Release(missingSemaphoreCount);
                        }

                        return nextOrgToProcess;
                    }
                    finally
                    {
                        mQueueLock.Release();
                    }
                }

                return null;
            }

            /// <summary>
            /// Completes the metadata stage. The entry is moved to the end of the data queue with
            /// Status Queued, and one data permit is released. If the queues are empty or the id is
            /// not in the metadata queue, only the in-progress mark is cleared and no permit is
            /// released.
            /// </summary>
            public void FinishProcessingOrganizationMetadata(uint orgId)
            {
                mQueueLock.Acquire();
                try
                {
                    mInMetadataProgress.Remove(orgId);

                    IncomingOrganizationQueues queues = mIncomingOrgQueuesFile.Read() ?? new IncomingOrganizationQueues();
                    if (queues.MetadataQueue.Count == 0)
                    {
                        return;
                    }

                    QueuedOrganization orgInQueue = queues.MetadataQueue.FirstOrDefault(o => o.OrganizationId == orgId);

                    if (orgInQueue == null)
                    {
                        return;
                    }

                    queues.MetadataQueue.Remove(orgInQueue);

                    // Reset to Queued so the data stage's workers treat it as waiting rather than
                    // running.
                    orgInQueue.Status = QueuedOrganizationStatus.Queued;

                    queues.DataQueue.Add(orgInQueue);

                    mIncomingOrgQueuesFile.Write(queues);

                    // Released only after the Write, so a data worker that wakes immediately reads
                    // a file that already contains the entry.
                    mOrgsInDataQueue.Release(1);
                }
                finally
                {
                    mQueueLock.Release();
                }
            }

            /// <summary>
            /// Completes the data stage by deleting the entry from the data queue, which is the
            /// last queue change for the organization in this class. No permit is released because
            /// no stage gains work.
            /// </summary>
            public void FinishProcessingOrganizationData(uint orgId)
            {
                mQueueLock.Acquire();
                try
                {
                    mInDataProgress.Remove(orgId);

                    IncomingOrganizationQueues queues = mIncomingOrgQueuesFile.Read() ?? new IncomingOrganizationQueues();
                    if (queues.DataQueue.Count == 0)
                    {
                        return;
                    }

                    QueuedOrganization orgInQueue = queues.DataQueue.FirstOrDefault(o => o.OrganizationId == orgId);

                    if (orgInQueue == null)
                    {
                        return;
                    }

                    queues.DataQueue.Remove(orgInQueue);

                    mIncomingOrgQueuesFile.Write(queues);
                }
                finally
                {
                    mQueueLock.Release();
                }
            }

            /// <summary>
            /// Returns a running entry to the metadata queue as Queued and releases one permit so a
            /// worker re-evaluates it. With hasErrors, LastErrorDate is set to now, which starts
            /// the cooldown checked by the start methods. Without hasErrors, any earlier
            /// LastErrorDate is kept.
            /// </summary>
            public void CancelProcessingOrganizationMetadata(uint orgId, bool hasErrors)
            {
                mQueueLock.Acquire();
                try
                {
                    mInMetadataProgress.Remove(orgId);

                    IncomingOrganizationQueues queues = mIncomingOrgQueuesFile.Read() ?? new IncomingOrganizationQueues();
                    if (queues.MetadataQueue.Count == 0)
                    {
                        return;
                    }

                    QueuedOrganization orgInQueue = queues.MetadataQueue.FirstOrDefault(o => o.OrganizationId == orgId);

                    if (orgInQueue == null)
                    {
                        return;
                    }

                    orgInQueue.Status = QueuedOrganizationStatus.Queued;

                    if (hasErrors)
                    {
                        orgInQueue.LastErrorDate = DateTime.UtcNow;
                    }

                    mIncomingOrgQueuesFile.Write(queues);

                    // The permit is released after the Write, so the re-queued entry is visible in
                    // the file by the time a worker wakes.
                    mOrgsInMetadataQueue.Release(1);
                }
                finally
                {
                    mQueueLock.Release();
                }
            }

            /// <summary>
            /// Same as the metadata cancel, applied to the data queue, mInDataProgress and the data
            /// permits.
            /// </summary>
            public void CancelProcessingOrganizationData(uint orgId, bool hasErrors)
            {
                mQueueLock.Acquire();
                try
                {
                    mInDataProgress.Remove(orgId);

                    IncomingOrganizationQueues queues = mIncomingOrgQueuesFile.Read() ?? new IncomingOrganizationQueues();
                    if (queues.DataQueue.Count == 0)
                    {
                        return;
                    }

                    QueuedOrganization orgInQueue = queues.DataQueue.FirstOrDefault(o => o.OrganizationId == orgId);

                    if (orgInQueue == null)
                    {
                        return;
                    }

                    orgInQueue.Status = QueuedOrganizationStatus.Queued;

                    if (hasErrors)
                    {
                        orgInQueue.LastErrorDate = DateTime.UtcNow;
                    }

                    mIncomingOrgQueuesFile.Write(queues);

                    mOrgsInDataQueue.Release(1);
                }
                finally
                {
                    mQueueLock.Release();
                }
            }

            /// <summary>
            /// Maps the request's provider value to the cache's provider value with the same name.
            /// An undefined enum value, for example an integer cast, throws
            /// InvalidOperationException. Both enqueue paths call this before any file write, so
            /// that exception leaves the queues unchanged.
            /// </summary>
            private static CredentialsCache.Credentials BuildCredentialsForCache(
                EnqueueRequest.StorageData request)
            {
                CredentialsCache.Credentials.StorageProvider provider;
                switch (request.Provider)
                {
                    case EnqueueRequest.StorageData.StorageProvider.Google:
                        provider = CredentialsCache.Credentials.StorageProvider.Google;
                        break;

                    case EnqueueRequest.StorageData.StorageProvider.Azure:
                        provider = CredentialsCache.Credentials.StorageProvider.Azure;
                        break;

                    case EnqueueRequest.StorageData.StorageProvider.Amazon:
                        provider = CredentialsCache.Credentials.StorageProvider.Amazon;
                        break;

                    case EnqueueRequest.StorageData.StorageProvider.Tencent:
                        provider = CredentialsCache.Credentials.StorageProvider.Tencent;
                        break;

                    default:
                        throw new InvalidOperationException("Invalid storage provider");
                }

                return new CredentialsCache.Credentials
                {
                    BucketName = request.BucketName,
                    ServerId = request.ServerId,
                    Provider = provider,
                    Base64Credentials = request.Base64Credentials
                };
            }

            /// <summary>
            /// Runs action with the per-organization lock held first and the queue lock second,
            /// releasing them in reverse order, even when action throws. Keeping this order
            /// matters: code that took the two locks in the opposite order could deadlock against
            /// this method.
            /// </summary>
            private T RunWithResourceLockingForOrganization<T>(
                uint orgId,
                Func<T> action)
            {
                mIncomingOrganizationInfoLock.Acquire(orgId);
                try
                {
                    mQueueLock.Acquire();
                    try
                    {
                        return action();
                    }
                    finally
                    {
                        mQueueLock.Release();
                    }
                }
                finally
                {
                    mIncomingOrganizationInfoLock.Release(orgId);
                }
            }

            /// <summary>
            /// Handles the first enqueue for an organization id, which is accepted only with the
            /// Sync goal. It caches the source node credentials, creates the info record with one
            /// history entry, appends a Queued entry to the metadata queue, and persists both
            /// before releasing one metadata permit.
            /// </summary>
            private EnqueueResult EnqueueNewOrganization(
                IncomingOrganizationQueues queues,
                EnqueueRequest request)
            {
                if (request.Goal != QueuedOrganizationGoal.Sync)
                {
                    // orgs are added to the incoming orgs info file after metadata processing is completed
                    // so enqueueing a sync request to an org that was never added to the info file means that
                    // either an existing organization was interrupted in the middle of replication (more likely with
                    // migrations) or the org ID is invalid.
                    return EnqueueResult.OrganizationNotInProgress;
                }

                mSourceNodeCredentials.StoreCredentialsIfNeeded(
                    request.SourceNodeName,
                    BuildCredentialsForCache(request.Storage));

                // The default Guid format begins with 8 hex digits followed by a hyphen, so this
                // takes that first group as a short id. The id is stored on the queue entry and
                // quoted in the history message.
                string operationId = Guid.NewGuid().ToString().Substring(0, 8);

                IncomingOrganizationInfo orgInfo = new IncomingOrganizationInfo
                {
                    OrganizationId = request.OrganizationId,
                    UnityOrganizationId = request.UnityOrganizationId,
                    OrganizationName = request.OrganizationName,
                    SourceNodeName = request.SourceNodeName,
                    SourceNodeUri = request.SourceNodeUri,
                    MetadataBundleBlobKey = request.MetadataBundleBlobKey,
                    Goal = QueuedOrganizationGoal.Sync,
                    Status = IncomingOrganizationInfo.IncomingStatus.Enqueued,
                    History = new List<IncomingOrganizationInfo.IncomingHistoryEntry>(1)
                    {
                        new IncomingOrganizationInfo.IncomingHistoryEntry
                        {
                            Status = IncomingOrganizationInfo.IncomingStatus.Enqueued,
                            UtcTimestamp = DateTime.UtcNow,
                            Message = "Enqueued with operation ID " + operationId
                        }
                    }
                };

                QueuedOrganization queuedOrg = new QueuedOrganization
                {
                    OrganizationId = request.OrganizationId,
                    Goal = QueuedOrganizationGoal.Sync,
                    Status = QueuedOrganizationStatus.Queued,
                    OperationId = operationId
                };

                // Appended to the in-memory copy read under the queue lock; the Write below
                // persists it.
                queues.MetadataQueue.Add(queuedOrg);

                mIncomingOrgQueuesFile.Write(queues);

                // it's vital to have the following line right after writing the queue, otherwise
                // an organization could be stuck in the queue and not processed until next server restart
                mIncomingOrgInfoFile.Write(request.OrganizationId, orgInfo);

                // Released only after both writes, so the worker it wakes finds both the queue
                // entry and the info record.
                mOrgsInMetadataQueue.Release(1);

                return EnqueueResult.Enqueued;
            }

            /// <summary>
            /// Handles an organization that already has an info record. The request's source node
            /// name and URI must match the record. Move is accepted only from Synced; any other
            /// goal is accepted from Synced or Errored. Worked examples: Errored with Move returns
            /// OrganizationNotSynced from the first status check, while Errored with Sync passes
            /// both checks and is re-enqueued.
            /// </summary>
            private EnqueueResult EnqueueOrReenqueueOrganization(
                IncomingOrganizationQueues queues,
                IncomingOrganizationInfo orgInfo,
                EnqueueRequest request)
            {
                // A new org with the same ID vs existing one doesn't match. Someone's doing something very wrong.
                if (orgInfo.SourceNodeName != request.SourceNodeName ||
                    orgInfo.SourceNodeUri != request.SourceNodeUri)
                {
                    return EnqueueResult.SourceNodeMismatch;
                }

                // at the moment, pushes after errors are not allowed, so we don't need to check for errors here
                if (request.Goal == QueuedOrganizationGoal.Move &&
                    orgInfo.Status != IncomingOrganizationInfo.IncomingStatus.Synced)
                {
                    // if the goal is to move the org, synchronization must be complete
                    return EnqueueResult.OrganizationNotSynced;
                }

                if (orgInfo.Status != IncomingOrganizationInfo.IncomingStatus.Synced &&
                    orgInfo.Status != IncomingOrganizationInfo.IncomingStatus.Errored)
                {
                    // at the moment, pushes after errors are not allowed, so errored is
                    // the only valid state apart of synced if the previous one was a sync.
                    return EnqueueResult.OrganizationNotSynced;
                }

                // StoreCredentialsIfNeeded keeps an existing entry for this source node name, so
                // credentials sent with a re-enqueue do not replace cached ones.
                mSourceNodeCredentials.StoreCredentialsIfNeeded(
                    request.SourceNodeName,
                    BuildCredentialsForCache(request.Storage));

                // Identity and source node come from the stored record; name, bundle key and goal
                // come from the request. The History list object is reused, so the entry added
                // next extends the existing history rather than starting a new one.
                IncomingOrganizationInfo newOrgInfo = new IncomingOrganizationInfo
                {
                    OrganizationId = orgInfo.OrganizationId,
                    UnityOrganizationId = orgInfo.UnityOrganizationId,
                    OrganizationName = request.OrganizationName,
                    SourceNodeName = orgInfo.SourceNodeName,
                    SourceNodeUri = orgInfo.SourceNodeUri,
                    MetadataBundleBlobKey = request.MetadataBundleBlobKey,
                    Goal = request.Goal,
                    History = orgInfo.History,
                    Status = IncomingOrganizationInfo.IncomingStatus.Enqueued
                };

                newOrgInfo.History.Add(new IncomingOrganizationInfo.IncomingHistoryEntry
                {
                    Status = newOrgInfo.Status,
                    UtcTimestamp = DateTime.UtcNow,
                });

                QueuedOrganization queuedOrg = new QueuedOrganization
                {
                    OrganizationId = orgInfo.OrganizationId,
                    Goal = request.Goal,
                    Status = QueuedOrganizationStatus.Queued,
                };

                // Appended to the metadata queue with the request's goal. Both files are written
                // before the permit is released, so a woken worker sees the new entry and the
                // updated record.
                queues.MetadataQueue.Add(queuedOrg);

                mIncomingOrgInfoFile.Write(orgInfo.OrganizationId, newOrgInfo);
                mIncomingOrgQueuesFile.Write(queues);

                mOrgsInMetadataQueue.Release(1);

                return EnqueueResult.Enqueued;
            }
        }

        /// <summary>
        /// Keeps one set of storage credentials per source node name in the cache file and
        /// serializes all reads and writes to that file under its own lock.
        /// </summary>
        public sealed class SourceNodeCredentials
        {
            private readonly ICredentialsCacheFile mCredentialsCacheFile;
            private readonly ILock mCredentialsCacheLock;

            internal SourceNodeCredentials(ICredentialsCacheFile credentialsCacheFile)
            {
                mCredentialsCacheFile = credentialsCacheFile;
                // On a multi-instance server the lock is a MultiInstanceLock at a lock path
                // obtained from the share folder; otherwise it is a StandardMemoryLock.
                mCredentialsCacheLock = ServerConf.Get().IsMultiInstanceServer() ?
                    new MultiInstanceLock(ShareFolder.Get().GetServerLockPathForObject("incoming_orgs_credentials_cache")) :
                    new StandardMemoryLock();
            }

            /// <summary>
            /// The first credentials stored for a name win: when the name is already present the
            /// method returns without writing, so later values are ignored.
            /// </summary>
            public void StoreCredentialsIfNeeded(string sourceNodeName, CredentialsCache.Credentials credentials)
            {
                mCredentialsCacheLock.Acquire();
                try
                {
                    CredentialsCache credentialsCache = mCredentialsCacheFile.Read() ?? new CredentialsCache();

                    if (credentialsCache.Cache.ContainsKey(sourceNodeName))
                    {
                        return;
                    }

                    credentialsCache.Cache.Add(sourceNodeName, credentials);

                    mCredentialsCacheFile.Write(credentialsCache);
                }
                finally
                {
                    mCredentialsCacheLock.Release();
                }
            }

            /// <summary>
            /// Throws InvalidOperationException when no credentials have been stored for the name,
            /// including when the cache file does not exist.
            /// </summary>
            public CredentialsCache.Credentials GetCredentials(string sourceNodeName)
            {
                mCredentialsCacheLock.Acquire();
                try
                {
                    CredentialsCache credentialsCache = mCredentialsCacheFile.Read() ?? new CredentialsCache();

                    if (!credentialsCache.Cache.TryGetValue(sourceNodeName, out CredentialsCache.Credentials credentials))
                    {
                        throw new InvalidOperationException("Credentials not found");
                    }

                    return credentials;
                }
                finally
                {
                    mCredentialsCacheLock.Release();
                }
            }
        }

        private readonly ILockPerOrganization mIncomingOrganizationInfoLock;
        private readonly IIncomingOrganizationInfoFile mIncomingOrgInfoFile;

        public IncomingQueue Queue { get; }

        public SourceNodeCredentials Credentials { get; }

        /// <summary>
        /// Builds the production wiring. The lock kinds depend on whether the server is
        /// multi-instance, the three file accessors are created over the given storage paths and
        /// serializer, the starting semaphore counts are read from the persisted queues, and the
        /// retry cooldown is 5 minutes.
        /// </summary>
        public static IncomingOrganization BuildDefault(
            ServerConf serverConf,
            OrganizationMovingStoragePath storagePaths,
            JsonSerializer jsonSerializer,
            Organizations organizations)
        {
            bool isMultiInstance = serverConf.IsMultiInstanceServer();

            ILock queuesLock = isMultiInstance
                ? new MultiInstanceLock(ShareFolder.Get().GetServerLockPathForObject("incoming_orgs_queue"))
                : new StandardMemoryLock();

            ILockPerOrganization incomingOrganizationInfoLock = isMultiInstance
                ? LockPerOrganization.BuildForMultiInstance("incoming_orgs_organization_info", ShareFolder.Get())
                : LockPerOrganization.BuildForSingleInstance();

            IIncomingOrganizationInfoFile incomingOrganizationInfoFile = new IncomingOrganizationInfoFile(storagePaths, jsonSerializer);

            IIncomingOrganizationQueuesFile incomingOrganizationQueuesFile =
                new IncomingOrganizationQueuesFile(storagePaths, jsonSerializer);

            ICredentialsCacheFile credentialsCacheFile = new CredentialsCacheFile(storagePaths, jsonSerializer);

            // Read once at construction, so the semaphores start from the number of entries
            // already waiting on disk, for example after a restart.
            IncomingQueue.GetInitialQueueLengths(
                queuesLock, incomingOrganizationQueuesFile,
                out int initialMetadataQueueLength, out int initialDataQueueLength, out int cleanupQueue);

            return new IncomingOrganization(
                queuesLock,
                incomingOrganizationInfoLock,
                organizations,
                incomingOrganizationInfoFile,
                incomingOrganizationQueuesFile,
                credentialsCacheFile,
                initialMetadataQueueLength,
                initialDataQueueLength,
                TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Credentials is created first because the queue receives it. The per-organization lock
        /// and info-file accessor are shared with the queue.
        /// </summary>
        public IncomingOrganization(
            ILock queuesLock,
            ILockPerOrganization incomingOrganizationInfoLock,
            IOrganizationExists organizationExists,
            IIncomingOrganizationInfoFile incomingOrganizationInfoFile,
            IIncomingOrganizationQueuesFile incomingOrganizationQueuesFile,
            ICredentialsCacheFile credentialsCacheFile,
            int initialMetadataQueueLength,
            int initialDataQueueLength,
            TimeSpan cooldownPeriodToAllowRetryingAfterAnError)
        {
            mIncomingOrganizationInfoLock = incomingOrganizationInfoLock;
            mIncomingOrgInfoFile = incomingOrganizationInfoFile;
            Credentials = new SourceNodeCredentials(credentialsCacheFile);

            Queue = new IncomingQueue(
                queuesLock,
                mIncomingOrganizationInfoLock,
                organizationExists,
                incomingOrganizationInfoFile,
                incomingOrganizationQueuesFile,
                Credentials,
                initialMetadataQueueLength,
                initialDataQueueLength,
                cooldownPeriodToAllowRetryingAfterAnError);
        }

        /// <summary>
        /// Returns null when the organization has no info file, in which case an enqueue would take
        /// the new-organization path.
        /// </summary>
        public IncomingOrganizationInfo Read(uint orgId)
        {
            mIncomingOrganizationInfoLock.Acquire(orgId);
            try
            {
                return mIncomingOrgInfoFile.Read(orgId);
            }
            finally
            {
                mIncomingOrganizationInfoLock.Release(orgId);
            }
        }

        public void Write(IncomingOrganizationInfo incomingOrganizationInfo)
        {
            mIncomingOrganizationInfoLock.Acquire(incomingOrganizationInfo.OrganizationId);
            try
            {
                mIncomingOrgInfoFile.Write(incomingOrganizationInfo.OrganizationId, incomingOrganizationInfo);
            }
            finally
            {
                mIncomingOrganizationInfoLock.Release(incomingOrganizationInfo.OrganizationId);
            }
        }

        /// <summary>
        /// Read-modify-write under the per-organization lock, so concurrent history appends for one
        /// organization are not lost. It requires an existing info file: a null record would throw
        /// at the AddHistory call.
        /// </summary>
        public void AddHistory(uint orgId, IncomingOrganizationInfo.IncomingHistoryEntry entry)
        {
            mIncomingOrganizationInfoLock.Acquire(orgId);
            try
            {
                IncomingOrganizationInfo orgInfo = mIncomingOrgInfoFile.Read(orgId);
                orgInfo.AddHistory(entry);
                mIncomingOrgInfoFile.Write(orgId, orgInfo);
            }
            finally
            {
                mIncomingOrganizationInfoLock.Release(orgId);
            }
        }

        /// <summary>
        /// Stores each organization's record as JSON at a path derived from its id. A missing file
        /// reads as null.
        /// </summary>
        private class IncomingOrganizationInfoFile : IIncomingOrganizationInfoFile
        {
            private readonly OrganizationMovingStoragePath mStoragePaths;
            private readonly JsonSerializer mJsonSerializer;

            internal IncomingOrganizationInfoFile(OrganizationMovingStoragePath storagePaths, JsonSerializer serializer)
            {
                mStoragePaths = storagePaths;
                mJsonSerializer = serializer;
            }

            IncomingOrganizationInfo IIncomingOrganizationInfoFile.Read(uint orgId)
            {
                string filePath = mStoragePaths.GetIncomingOrganizationInfoFilePath(orgId);
                if (!File.Exists(filePath))
                {
                    return null;
                }
                using (FileStream fileStream = File.OpenRead(filePath))
                using (StreamReader streamReader = new StreamReader(fileStream))
                using (JsonReader jsonReader = new JsonTextReader(streamReader))
                {
                    return mJsonSerializer.Deserialize<IncomingOrganizationInfo>(jsonReader);
                }
            }

            void IIncomingOrganizationInfoFile.Write(uint orgId, IncomingOrganizationInfo orgInfo)
            {
                string filePath = mStoragePaths.GetIncomingOrganizationInfoFilePath(orgId);
                string parentDir = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
                // File.Create overwrites any existing file, so each write replaces the whole
                // record. The parent directory is created first because File.Create does not
                // create directories.
                using (FileStream fileStream = File.Create(filePath))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    mJsonSerializer.Serialize(jsonWriter, orgInfo);
                }
            }
        }

        /// <summary>
        /// Stores all three queues as one JSON document at a single path. A missing file reads as
        /// null, which callers treat as empty queues.
        /// </summary>
        private class IncomingOrganizationQueuesFile : IIncomingOrganizationQueuesFile
        {
            private readonly OrganizationMovingStoragePath mStoragePaths;
            private readonly JsonSerializer mJsonSerializer;

            internal IncomingOrganizationQueuesFile(OrganizationMovingStoragePath storagePaths, JsonSerializer serializer)
            {
                mStoragePaths = storagePaths;
                mJsonSerializer = serializer;
            }

            IncomingOrganizationQueues IIncomingOrganizationQueuesFile.Read()
            {
                string incomingQueuesFilePath = mStoragePaths.GetIncomingQueuesFilePath();
                if (!File.Exists(incomingQueuesFilePath))
                {
                    return null;
                }
                using (FileStream fileStream = File.OpenRead(incomingQueuesFilePath))
                using (StreamReader streamReader = new StreamReader(fileStream))
                using (JsonReader jsonReader = new JsonTextReader(streamReader))
                {
                    return mJsonSerializer.Deserialize<IncomingOrganizationQueues>(jsonReader);
                }
            }

            void IIncomingOrganizationQueuesFile.Write(IncomingOrganizationQueues organizationQueues)
            {
                string incomingQueuesFilePath = mStoragePaths.GetIncomingQueuesFilePath();
                string parentDir = Path.GetDirectoryName(incomingQueuesFilePath);
                if (!Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
                // Overwrites the entire document, so callers must pass the full queues object they
                // read under the queue lock.
                using (FileStream fileStream = File.Create(incomingQueuesFilePath))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    mJsonSerializer.Serialize(jsonWriter, organizationQueues);
                }
            }
        }

        /// <summary>
        /// Stores the source node credentials cache as one JSON document. A missing file reads as
        /// null, which callers treat as an empty cache.
        /// </summary>
        private class CredentialsCacheFile : ICredentialsCacheFile
        {
            private readonly OrganizationMovingStoragePath mStoragePaths;
            private readonly JsonSerializer mJsonSerializer;

            internal CredentialsCacheFile(OrganizationMovingStoragePath storagePaths, JsonSerializer serializer)
            {
                mStoragePaths = storagePaths;
                mJsonSerializer = serializer;
            }

            CredentialsCache ICredentialsCacheFile.Read()
            {
                string credentialsCacheFilePath = mStoragePaths.GetCredentialsCacheFilePath();
                if (!File.Exists(credentialsCacheFilePath))
                {
                    return null;
                }
                using (FileStream fileStream = File.OpenRead(credentialsCacheFilePath))
                using (StreamReader streamReader = new StreamReader(fileStream))
                using (JsonReader jsonReader = new JsonTextReader(streamReader))
                {
                    return mJsonSerializer.Deserialize<CredentialsCache>(jsonReader);
                }
            }

            void ICredentialsCacheFile.Write(CredentialsCache credentialsCache)
            {
                string credentialsCacheFilePath = mStoragePaths.GetCredentialsCacheFilePath();
                string parentDir = Path.GetDirectoryName(credentialsCacheFilePath);
                if (!Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
                // Replaces the whole cache file on each write; the parent directory is created
                // first when absent.
                using (FileStream fileStream = File.Create(credentialsCacheFilePath))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    mJsonSerializer.Serialize(jsonWriter, credentialsCache);
                }
            }
        }
    }
}
