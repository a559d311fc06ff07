/*
 * Keeps the source-side state for organizations being moved out: one JSON info file per
 * organization and one shared JSON file that holds a metadata queue and a cleanup queue. Build
 * uses file-based locks under the share folder when the server runs as multiple instances, and
 * in-memory locks otherwise. It also seeds a semaphore with the metadata queue length found on
 * disk. Callers add work through Queue.EnqueueForMetadataProcessing, and workers claim it with
 * TryStartProcessingNextOrganizationMetadataAsync. Each claim ends with
 * FinishProcessingOrganizationMetadata or CancelProcessingOrganizationMetadata.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Codice.Utils;
using Newtonsoft.Json;

namespace Codice.CM.Server.Cloud.OrganizationMoving
{
    /// <summary>
    /// Guards each organization's info file with a per-organization lock and exposes the queue
    /// logic through Queue; the two nested file classes do the JSON reading and writing.
    /// </summary>
    public sealed class OutgoingOrganization
    {
        /// <summary>
        /// Built with the same per-organization lock and info file instance as this class, so Read,
        /// Write and AddHistory are serialized against queue operations on the same organization.
        /// </summary>
        public OutgoingQueue Queue { get; }

        /// <summary>
        /// Wires the file-backed dependencies. The same Organizations instance answers both the
        /// existence check and the status lookup.
        /// </summary>
        public static OutgoingOrganization Build(
            ServerConf serverConf,
            OrganizationMovingStoragePath storagePaths,
            JsonSerializer jsonSerializer,
            Organizations organizations)
        {
            // Decides whether locks must work across processes. Multi-instance servers get lock
            // paths under the share folder, and a single instance uses in-process locks.
            bool isMultiInstance = serverConf.IsMultiInstanceServer();

            // Guards the single shared queues file as a whole, whichever organization is touched.
            ILock queuesLock = isMultiInstance ?
                new MultiInstanceLock(ShareFolder.Get().GetServerLockPathForObject(QUEUES_LOCK_OBJECT))
                : new StandardMemoryLock();

            // Lock keyed by organization id, taken around every access to that organization's info
            // file.
            ILockPerOrganization orgInfoLockPerOrganization = isMultiInstance
                ? LockPerOrganization.BuildForMultiInstance(ORGS_FILES_LOCK_OBJECT, ShareFolder.Get())
                : LockPerOrganization.BuildForSingleInstance();

            IOutgoingOrganizationInfoFile outgoingOrgInfoFile =
                new OutgoingOrganizationInfoFile(storagePaths, jsonSerializer);

            IOutgoingOrganizationQueuesFile outgoingOrgQueuesFile =
                new OutgoingOrganizationQueuesFile(storagePaths, jsonSerializer);

            // Counts the entries already persisted in the metadata queue, so the semaphore starts
            // with one permit per queued organization; for example, a file holding 3 metadata
            // entries gives 3 permits. The cleanup count is discarded.
            OutgoingQueue.GetInitialQueueLengths(
                queuesLock,
                outgoingOrgQueuesFile,
                out int initialMetadataQueueLength,
                out int _);

            // After a failed attempt, a retry waits at least five minutes from the recorded error
            // time.
            return new OutgoingOrganization(
                queuesLock,
                orgInfoLockPerOrganization,
                organizations,
                organizations,
                outgoingOrgInfoFile,
                outgoingOrgQueuesFile,
                initialMetadataQueueLength,
                cooldownPeriodToAllowRetryingAfterAnError: TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Takes every dependency as an interface, so the lock, file and lookup behavior is chosen
        /// by the caller; Build supplies the file-backed ones.
        /// </summary>
        public OutgoingOrganization(
            ILock queuesLock,
            ILockPerOrganization outgoingOrganizationInfoLock,
            IOrganizationExists organizationExists,
            IGetOrganizationStatus getOrganizationStatus,
            IOutgoingOrganizationInfoFile outgoingOrganizationInfoFile,
            IOutgoingOrganizationQueuesFile outgoingOrganizationQueuesFile,
            int initialMetadataQueueLength,
            TimeSpan cooldownPeriodToAllowRetryingAfterAnError)
        {
            mOutgoingOrganizationInfoLock = outgoingOrganizationInfoLock;
            mOutgoingOrgInfoFile = outgoingOrganizationInfoFile;

            Queue = new OutgoingQueue(
                queuesLock,
                mOutgoingOrganizationInfoLock,
                organizationExists,
                getOrganizationStatus,
                mOutgoingOrgInfoFile,
                outgoingOrganizationQueuesFile,
                initialMetadataQueueLength,
                cooldownPeriodToAllowRetryingAfterAnError);
        }

        // Operations not involving a queue:

        public OutgoingOrganizationInfo Read(uint orgId)
        {
            // The lock is held only for the read, so the returned object is a snapshot that can be
            // outdated as soon as the lock is released.
            mOutgoingOrganizationInfoLock.Acquire(orgId);
            try
            {
                // Returns null when the organization has no info file on disk.
                return mOutgoingOrgInfoFile.Read(orgId);
            }
            finally
            {
                mOutgoingOrganizationInfoLock.Release(orgId);
            }
        }

        public void Write(OutgoingOrganizationInfo outgoingOrganizationInfo)
        {
            mOutgoingOrganizationInfoLock.Acquire(outgoingOrganizationInfo.OrganizationId);
            try
            {
                // Replaces the whole stored info with the given object; nothing is merged with
                // what is on disk.
                mOutgoingOrgInfoFile.Write(
                    outgoingOrganizationInfo.OrganizationId,
                    outgoingOrganizationInfo);
            }
            finally
            {
                mOutgoingOrganizationInfoLock.Release(outgoingOrganizationInfo.OrganizationId);
            }
        }

        public void AddHistory(uint orgId, OutgoingOrganizationInfo.OutgoingHistoryEntry entry)
        {
            // Read, append and write happen under one lock acquisition, so concurrent history
            // additions for the same organization are not lost. The info file must already exist:
            // otherwise Read returns null and the call on it throws.
            mOutgoingOrganizationInfoLock.Acquire(orgId);
            try
            {
                OutgoingOrganizationInfo orgInfo = mOutgoingOrgInfoFile.Read(orgId);
                // Also moves the stored Status to the entry's status.
                orgInfo.AddHistory(entry);
                mOutgoingOrgInfoFile.Write(orgId, orgInfo);
            }
            finally
            {
                mOutgoingOrganizationInfoLock.Release(orgId);
            }
        }

        /// <summary>
        /// Queue of organizations awaiting metadata processing, persisted in the queues file and
        /// ordered at pick time by QueuedOrganizationPriorityComparer. Two pieces of state live
        /// only in this process: a semaphore whose permits wake waiting pickers, and a set of
        /// organization ids being processed here.
        /// </summary>
        public class OutgoingQueue
        {
            internal OutgoingQueue(
                ILock queuesLock,
                ILockPerOrganization outgoingOrganizationInfoLock,
                IOrganizationExists organizationExists,
                IGetOrganizationStatus getOrganizationStatus,
                IOutgoingOrganizationInfoFile outgoingOrganizationInfoFile,
                IOutgoingOrganizationQueuesFile outgoingOrganizationQueuesFile,
                int initialMetadataQueueLength,
                TimeSpan cooldownPeriodToAllowRetryingAfterAnError)
            {
                mQueueLock = queuesLock;
                mOutgoingOrganizationInfoLock = outgoingOrganizationInfoLock;
                mOrganizationExists = organizationExists;
                mGetOrganizationStatus = getOrganizationStatus;
                mOutgoingOrgInfoFile = outgoingOrganizationInfoFile;
                mOutgoingOrgQueuesFile = outgoingOrganizationQueuesFile;
                mCooldownPeriodToAllowRetryingAfterAnError = cooldownPeriodToAllowRetryingAfterAnError;

                mInMetadataProgress = new HashSet<uint>();
                // Starts with at least one permit, so the first picker makes one pass over the
                // file even when it held no entries. For example, 0 persisted entries still gives
                // 1 permit; that pass finds nothing and goes back to waiting.
                initialMetadataQueueLength = Math.Max(1, initialMetadataQueueLength);

                mOrgsInMetadataQueue = new SemaphoreSlim(initialMetadataQueueLength);
            }

            public sealed class EnqueueRequest
            {
                public uint OrganizationId { get; set; }
                public string DestinationNodeName { get; set; }
                public string DestinationNodeUri { get; set; }
                public QueuedOrganizationGoal Goal { get; set; }
            }

            public enum EnqueueResult
            {
                Enqueued,
                OrganizationNotFound,
                OrganizationNotEnabled,
                OrganizationAlreadyInQueue,
                DestinationNodeMismatch,
                OrganizationNotInProgress,
                OrganizationNotSynced,
            }

            // Queue operations

            internal static void GetInitialQueueLengths(
                ILock queuesLock,
                IOutgoingOrganizationQueuesFile outgoingOrgQueuesFile,
                out int initialMetadataQueueLength,
                out int initialCleanupQueueLength)
            {
                // Every writer of the queues file in this class also takes this lock. A missing
                // file counts as two empty queues.
                queuesLock.Acquire();
                try
                {
                    OutgoingOrganizationQueues queues = outgoingOrgQueuesFile.Read()
                        ?? new OutgoingOrganizationQueues();
                    initialMetadataQueueLength = queues.MetadataQueue.Count;
                    initialCleanupQueueLength = queues.CleanupQueue.Count;
                }
                finally
                {
                    queuesLock.Release();
                }
            }

            /// <summary>
            /// Rejects unknown or not-enabled organizations before taking any lock, then does the
            /// duplicate check and the file updates with both locks held.
            /// </summary>
            public EnqueueResult EnqueueForMetadataProcessing(EnqueueRequest request)
            {
                if (!mOrganizationExists.ExistsWithId(request.OrganizationId))
                    return EnqueueResult.OrganizationNotFound;

                string organizationStatus = mGetOrganizationStatus.GetStatusById(request.OrganizationId);

                // Exact, case-sensitive comparison: any other status string, including null, gives
                // OrganizationNotEnabled.
                if (organizationStatus != "enabled")
                    return EnqueueResult.OrganizationNotEnabled;

                return RunWithResourceLockingForOrganization(request.OrganizationId, () =>
                {
                    OutgoingOrganizationQueues queues = mOutgoingOrgQueuesFile.Read()
                        ?? new OutgoingOrganizationQueues();

                    // An organization may appear only once across both queues, so an entry in the
                    // cleanup queue also blocks a new metadata entry.
                    if (queues.MetadataQueue.Any(org => org.OrganizationId == request.OrganizationId)
                        || queues.CleanupQueue.Any(org => org.OrganizationId == request.OrganizationId))
                    {
                        return EnqueueResult.OrganizationAlreadyInQueue;
                    }

                    OutgoingOrganizationInfo orgInfo =
                        mOutgoingOrgInfoFile.Read(request.OrganizationId);

                    // No info file means the request is treated as a first enqueue, which only a
                    // Sync goal passes.
                    if (orgInfo == null)
                        return TryEnqueueNewOrg(queues, request);

                    return TryReEnqueueOrg(queues, orgInfo, request);
                });
            }

            /// <summary>
            /// Loops until it can claim one queued organization. Each pass consumes a semaphore
            /// permit, sorts the persisted queue and takes the first entry not already claimed in
            /// this process. It returns that entry with Processing saved, or null only when
            /// cancellation is seen at the loop check; a cancellation during the wait surfaces as
            /// OperationCanceledException instead.
            /// </summary>
            public async Task<QueuedOrganization> TryStartProcessingNextOrganizationMetadataAsync(
                CancellationToken cancellationToken)
            {
                // Started before the loop so the first pass awaits a permit; later passes replace
                // this task.
                Task waitForOrgToGetQueued = mOrgsInMetadataQueue.WaitAsync(cancellationToken);

                while (!cancellationToken.IsCancellationRequested)
                {
                    await waitForOrgToGetQueued;

                    mQueueLock.Acquire();
                    try
                    {
                        OutgoingOrganizationQueues queues = mOutgoingOrgQueuesFile.Read()
                            ?? new OutgoingOrganizationQueues();

                        // Sorted on every pick with the current time, so cooldown is judged at
                        // that moment, and this sorted order is what gets written back below.
                        queues.MetadataQueue.Sort(
                            new QueuedOrganizationPriorityComparer(
                                DateTime.UtcNow,
                                mCooldownPeriodToAllowRetryingAfterAnError));

                        // The in-progress set is held in this process's memory, so it excludes
                        // only entries claimed by pickers in this process.
                        QueuedOrganization metadataToProcess =
                            queues.MetadataQueue.FirstOrDefault(
                                o => !mInMetadataProgress.Contains(o.OrganizationId));

                        // Every queued entry is already claimed here. The consumed permit is not
                        // returned, and the picker waits for the next release.
                        if (metadataToProcess == null)
                        {
                            waitForOrgToGetQueued = mOrgsInMetadataQueue.WaitAsync(cancellationToken);
                            continue;
                        }

                        // If the best-ranked unclaimed entry is still cooling down, the picker
                        // waits for either a new permit or the rest of the cooldown and then looks
                        // again. Example: a 5 minute cooldown and an error 2 minutes ago give a 3
                        // minute timeout.
                        if (metadataToProcess.LastErrorDate.HasValue)
                        {
                            TimeSpan timeSinceLastError = DateTime.UtcNow
                                - metadataToProcess.LastErrorDate.Value;

                            if (timeSinceLastError < mCooldownPeriodToAllowRetryingAfterAnError)
                            {
                                waitForOrgToGetQueued = mOrgsInMetadataQueue.WaitAsync(
                                    mCooldownPeriodToAllowRetryingAfterAnError - timeSinceLastError,
                                    cancellationToken);
                                continue;
                            }
                        }

                        // The status is persisted so the file shows the claim, while the in-memory
                        // set below keeps other pickers in this process off the same entry.
                        metadataToProcess.Status = QueuedOrganizationStatus.Processing;

                        mOutgoingOrgQueuesFile.Write(queues);

                        mInMetadataProgress.Add(metadataToProcess.OrganizationId);

                        // This back-fills for when the thread that released ticked to the semaphore
                        // noticed immediately that the head of the queue was being processed and left.
                        // The number of orgs that are eligible to be processed could be more than what's
                        // waiting at the semaphore.
                        int numOrgsToBackfillInSemaphore =
                            queues.MetadataQueue.Count
                            - (mInMetadataProgress.Count + mOrgsInMetadataQueue.CurrentCount);

                        // Example: 4 entries in the queue, 2 now in progress and 1 free permit
                        // give 4 - (2 + 1) = 1 permit released, so each unclaimed entry has a
                        // permit. A zero or negative result releases nothing, since
                        // SemaphoreSlim.Release rejects counts below 1.
                        if (numOrgsToBackfillInSemaphore > 0)
                            mOrgsInMetadataQueue.Release(numOrgsToBackfillInSemaphore);

                        return metadataToProcess;
                    }
                    finally
                    {
                        mQueueLock.Release();
                    }
                }
                return null;
            }

            /// <summary>
            /// Drops the organization from the in-memory set and from the persisted metadata queue.
            /// No permit is released, because no entry remains to be picked.
            /// </summary>
            public void FinishProcessingOrganizationMetadata(uint orgId)
            {
                mQueueLock.Acquire();
                try
                {
                    mInMetadataProgress.Remove(orgId);

                    OutgoingOrganizationQueues queues = mOutgoingOrgQueuesFile.Read()
                        ?? new OutgoingOrganizationQueues();

                    // With an empty queue there is nothing to remove, and the file is not
                    // rewritten.
                    if (queues.MetadataQueue.Count == 0)
                        return;

                    // Removes every entry with this id. If the id is absent the list is unchanged,
                    // but the file is still rewritten.
                    queues.MetadataQueue.RemoveAll(org => org.OrganizationId == orgId);

                    mOutgoingOrgQueuesFile.Write(queues);
                }
                finally
                {
                    mQueueLock.Release();
                }
            }

            /// <summary>
            /// Puts a claimed organization back as Queued with the error time recorded, then
            /// releases one permit so a waiting picker reads the queue again.
            /// </summary>
            public void CancelProcessingOrganizationMetadata(uint orgId)
            {
                mQueueLock.Acquire();
                try
                {
                    mInMetadataProgress.Remove(orgId);

                    OutgoingOrganizationQueues queues = mOutgoingOrgQueuesFile.Read()
                        ?? new OutgoingOrganizationQueues();

                    if (queues.MetadataQueue.Count == 0)
                        return;

                    QueuedOrganization org = queues.MetadataQueue.FirstOrDefault(
                        o => o.OrganizationId == orgId);

                    // An id missing from the queue still has its in-memory claim cleared above,
                    // but no permit is released.
                    if (org == null)
                        return;

                    org.Status = QueuedOrganizationStatus.Queued;
                    // The picker waits out the cooldown from here before it retries.
                    org.LastErrorDate = DateTime.UtcNow;

                    mOutgoingOrgQueuesFile.Write(queues);

                    mOrgsInMetadataQueue.Release(1);
                }
                finally
                {
                    mQueueLock.Release();
                }
            }

            // Private methods

            private T RunWithResourceLockingForOrganization<T>(uint orgId, Func<T> action)
            {
                // Takes the per-organization lock before the queues lock and releases them in
                // reverse order. Any path that holds both should keep this order, since the
                // opposite order in another path could deadlock with this one.
                mOutgoingOrganizationInfoLock.Acquire(orgId);
                try
                {
                    mQueueLock.Acquire();
                    try
                    {
                        return action.Invoke();
                    }
                    finally
                    {
                        mQueueLock.Release();
                    }
                }
                finally
                {
                    mOutgoingOrganizationInfoLock.Release(orgId);
                }
            }

            private EnqueueResult TryEnqueueNewOrg(
                OutgoingOrganizationQueues queues,
                EnqueueRequest req)
            {
                // A first request must be a Sync. Any other goal for an organization without an
                // info file gives OrganizationNotInProgress.
                if (req.Goal != QueuedOrganizationGoal.Sync)
                    return EnqueueResult.OrganizationNotInProgress;

                // The new info file starts with a one-entry history matching its EnqueuedSource
                // status.
                var orgInfo = new OutgoingOrganizationInfo
                {
                    OrganizationId = req.OrganizationId,
                    DestinationNodeName = req.DestinationNodeName,
                    DestinationNodeUri = req.DestinationNodeUri,
                    Goal = QueuedOrganizationGoal.Sync,
                    Status = OutgoingOrganizationInfo.OutgoingStatus.EnqueuedSource,
                    History = new List<OutgoingOrganizationInfo.OutgoingHistoryEntry>(1)
                    {
                        new OutgoingOrganizationInfo.OutgoingHistoryEntry
                        {
                            Status = OutgoingOrganizationInfo.OutgoingStatus.EnqueuedSource,
                            UtcTimestamp = DateTime.UtcNow,
                        },
                    },
                };

                var org = new QueuedOrganization
                {
                    OrganizationId = req.OrganizationId,
                    Goal = QueuedOrganizationGoal.Sync,
                    Status = QueuedOrganizationStatus.Queued,
                };

                queues.MetadataQueue.Add(org);

                // Both files are written before the permit is released, so a woken picker finds
                // the entry on disk.
                mOutgoingOrgQueuesFile.Write(queues);
                mOutgoingOrgInfoFile.Write(req.OrganizationId, orgInfo);
                mOrgsInMetadataQueue.Release(1);

                return EnqueueResult.Enqueued;
            }

            /// <summary>
            /// Allowed only for the same destination and only from Synced or Errored, and a Move
            /// further requires Synced. Example: stored Errored with goal Move gives
            /// OrganizationNotSynced, while stored Errored with goal Sync is queued again.
            /// </summary>
            private EnqueueResult TryReEnqueueOrg(
                OutgoingOrganizationQueues queues,
                OutgoingOrganizationInfo orgInfo,
                EnqueueRequest req)
            {
                // Both name and URI must equal the stored ones exactly; null matches only null.
                if (orgInfo.DestinationNodeName != req.DestinationNodeName
                    || orgInfo.DestinationNodeUri != req.DestinationNodeUri)
                {
                    return EnqueueResult.DestinationNodeMismatch;
                }

                if (req.Goal == QueuedOrganizationGoal.Move
                    && orgInfo.Status != OutgoingOrganizationInfo.OutgoingStatus.Synced)
                {
                    return EnqueueResult.OrganizationNotSynced;
                }

                if (orgInfo.Status != OutgoingOrganizationInfo.OutgoingStatus.Synced
                    && orgInfo.Status != OutgoingOrganizationInfo.OutgoingStatus.Errored)
                {
                    return EnqueueResult.OrganizationNotSynced;
                }

                // Replaces the stored info rather than editing it. The new object keeps the same
                // history list object, and the EnqueuedSource entry is appended to that list.
                var newOrgInfo = new OutgoingOrganizationInfo
                {
                    OrganizationId = req.OrganizationId,
                    DestinationNodeName = req.DestinationNodeName,
                    DestinationNodeUri = req.DestinationNodeUri,
                    Goal = req.Goal,
                    History = orgInfo.History,
                    Status = OutgoingOrganizationInfo.OutgoingStatus.EnqueuedSource,
                };
                newOrgInfo.History.Add(new OutgoingOrganizationInfo.OutgoingHistoryEntry
                {
                    Status = newOrgInfo.Status,
                    UtcTimestamp = DateTime.UtcNow,
                });

                var org = new QueuedOrganization
                {
                    OrganizationId = req.OrganizationId,
                    Goal = req.Goal,
                    Status = QueuedOrganizationStatus.Queued,
                };

                queues.MetadataQueue.Add(org);

                // Both files are written before the permit is released, as in TryEnqueueNewOrg.
                mOutgoingOrgInfoFile.Write(req.OrganizationId, newOrgInfo);
                mOutgoingOrgQueuesFile.Write(queues);
                mOrgsInMetadataQueue.Release(1);

                return EnqueueResult.Enqueued;
            }

            private readonly ILock mQueueLock;
            private readonly ILockPerOrganization mOutgoingOrganizationInfoLock;
            private readonly IOrganizationExists mOrganizationExists;
            private readonly IGetOrganizationStatus mGetOrganizationStatus;
            private readonly IOutgoingOrganizationInfoFile mOutgoingOrgInfoFile;
            private readonly IOutgoingOrganizationQueuesFile mOutgoingOrgQueuesFile;
            private readonly TimeSpan mCooldownPeriodToAllowRetryingAfterAnError;
            /// <summary>
            /// Ids claimed by pickers in this process; read and changed only while mQueueLock is
            /// held.
            /// </summary>
            private readonly HashSet<uint> mInMetadataProgress;
            /// <summary>
            /// A permit means the queue may hold work, not that an eligible entry exists, which is
            /// why the picker loops.
            /// </summary>
            private readonly SemaphoreSlim mOrgsInMetadataQueue;
        }

        /// <summary>
        /// Stores one JSON file per organization, at the path the storage paths object gives for
        /// its id.
        /// </summary>
        private class OutgoingOrganizationInfoFile : IOutgoingOrganizationInfoFile
        {
            internal OutgoingOrganizationInfoFile(
                OrganizationMovingStoragePath storagePaths,
                JsonSerializer jsonSerializer)
            {
                mStoragePaths = storagePaths;
                mJsonSerializer = jsonSerializer;
            }

            OutgoingOrganizationInfo IOutgoingOrganizationInfoFile.Read(uint orgId)
            {
                string filePath = mStoragePaths.GetOutgoingOrganizationInfoFilePath(orgId);

                // A missing file yields null, which EnqueueForMetadataProcessing treats as a first
                // request.
                if (!System.IO.File.Exists(filePath))
                    return null;

                using (System.IO.FileStream fileStream = System.IO.File.OpenRead(filePath))
                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(fileStream))
                using (JsonReader jsonReader = new JsonTextReader(streamReader))
                {
                    return mJsonSerializer.Deserialize<OutgoingOrganizationInfo>(jsonReader);
                }
            }

            void IOutgoingOrganizationInfoFile.Write(uint orgId, OutgoingOrganizationInfo orgInfo)
            {
                string filePath = mStoragePaths.GetOutgoingOrganizationInfoFilePath(orgId);

                string dirPath = System.IO.Path.GetDirectoryName(filePath);

                // Creates the parent folder on the first write.
                if (!System.IO.Directory.Exists(dirPath))
                    System.IO.Directory.CreateDirectory(dirPath);

                // File.Create truncates an existing file, so each write replaces the whole
                // content.
                using (System.IO.FileStream fileStream = System.IO.File.Create(filePath))
                using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fileStream))
                using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    mJsonSerializer.Serialize(jsonWriter, orgInfo);
                }
            }

            private readonly OrganizationMovingStoragePath mStoragePaths;
            private readonly JsonSerializer mJsonSerializer;
        }

        /// <summary>
        /// Same JSON read and write pattern as the info file, applied to the single shared queues
        /// file.
        /// </summary>
        private class OutgoingOrganizationQueuesFile : IOutgoingOrganizationQueuesFile
        {
            internal OutgoingOrganizationQueuesFile(
                OrganizationMovingStoragePath storagePaths,
                JsonSerializer jsonSerializer)
            {
                mStoragePaths = storagePaths;
                mJsonSerializer = jsonSerializer;
            }

            OutgoingOrganizationQueues IOutgoingOrganizationQueuesFile.Read()
            {
                string filePath = mStoragePaths.GetOutgoingQueuesFilePath();

                // A missing file yields null, and every caller in this class substitutes empty
                // queues.
                if (!System.IO.File.Exists(filePath))
                    return null;

                using (System.IO.FileStream fileStream = System.IO.File.OpenRead(filePath))
                using (System.IO.StreamReader streamReader = new System.IO.StreamReader(fileStream))
                using (JsonReader jsonReader = new JsonTextReader(streamReader))
                {
                    return mJsonSerializer.Deserialize<OutgoingOrganizationQueues>(jsonReader);
                }
            }

            void IOutgoingOrganizationQueuesFile.Write(OutgoingOrganizationQueues organizationQueues)
            {
                string filePath = mStoragePaths.GetOutgoingQueuesFilePath();

                string dirPath = System.IO.Path.GetDirectoryName(filePath);

                if (!System.IO.Directory.Exists(dirPath))
                    System.IO.Directory.CreateDirectory(dirPath);

                using (System.IO.FileStream fileStream = System.IO.File.Create(filePath))
                using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fileStream))
                using (JsonWriter jsonWriter = new JsonTextWriter(streamWriter))
                {
                    mJsonSerializer.Serialize(jsonWriter, organizationQueues);
                }
            }

            private readonly OrganizationMovingStoragePath mStoragePaths;
            private readonly JsonSerializer mJsonSerializer;
        }

        /// <summary>
        /// Read returning null for an organization with nothing stored is what the queue logic uses
        /// to tell a first enqueue from a repeat one.
        /// </summary>
        public interface IOutgoingOrganizationInfoFile
        {
            OutgoingOrganizationInfo Read(uint orgId);
            void Write(uint orgId, OutgoingOrganizationInfo orgInfo);
        }

        public interface IOutgoingOrganizationQueuesFile
        {
            OutgoingOrganizationQueues Read();
            void Write(OutgoingOrganizationQueues organizationQueues);
        }

        public interface IHasBlobsInCollaborate
        {
            bool HasBlobsInCollaborate(uint orgId);
        }

        /// <summary>
        /// Object names from which Build derives share-folder lock paths when the server runs as
        /// multiple instances.
        /// </summary>
        private const string QUEUES_LOCK_OBJECT = "outgoing_orgs_queue";
        private const string ORGS_FILES_LOCK_OBJECT = "outgoing_orgs_organization_info";

        /// <summary>
        /// The same instances are handed to Queue, so info-file access here and in the queue logic
        /// is serialized per organization.
        /// </summary>
        private readonly ILockPerOrganization mOutgoingOrganizationInfoLock;
        private readonly IOutgoingOrganizationInfoFile mOutgoingOrgInfoFile;
    }
}
