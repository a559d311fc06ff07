/*
 * Serializes jobs that share an exclusion key: the first admitted job for a key starts, and later
 * ones wait in a per-key FIFO queue. A job is reserved with TryReserve; then Admit either starts
 * it or parks it. TryHandOff passes the key to the next waiter, while Undo and Fault free the key
 * and discard its waiters. One lock guards all state.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Jobs
{
    internal class ExclusionTable
    {
        internal bool TryReserve(Guid jobId)
        {
            lock (mLock)
            {
                // A parked id cannot be reserved again, and reserving an id that is already active
                // fails because Add returns false.
                if (mParked != null && mParked.Contains(jobId))
                    return false;

                return mActive.Add(jobId);
            }
        }

        internal void Release(Guid jobId)
        {
            lock (mLock)
                mActive.Remove(jobId);
        }

        internal Admission Admit(JobRequest request, ExclusionKeyId key)
        {
            lock (mLock)
            {
                if (!mBusyKeys.TryGetValue(key, out var parkedJobs))
                {
                    // A null queue means the key is held and no job is waiting for it.
                    mBusyKeys.Add(key, null);
                    return Admission.Start;
                }

                Park(request, key, parkedJobs);
                return Admission.Park;
            }
        }

        internal void Undo(Guid jobId, ExclusionKeyId key)
        {
            lock (mLock)
            {
                mActive.Remove(jobId);
                if (mBusyKeys.Remove(key, out var parkedJobs) && parkedJobs != null)
                    foreach (var job in parkedJobs)
                        RemoveParkedId(job.JobId);
            }
        }

        internal bool TryHandOff(Guid endedJobId, ExclusionKeyId key, out JobRequest next)
        {
            next = JobRequest.Empty;

            lock (mLock)
            {
                mActive.Remove(endedJobId);

                // The indexer throws if the key is not held, so this must only follow a Start
                // admission for the same key.
                Queue<JobRequest> parkedJobs = mBusyKeys[key];
                if (parkedJobs == null)
                {
                    mBusyKeys.Remove(key);
                    return false;
                }

                next = parkedJobs.Dequeue();
                if (parkedJobs.Count == 0)
                    mBusyKeys[key] = null;

                RemoveParkedId(next.JobId);
                mActive.Add(next.JobId);
                return true;
            }
        }

        internal int Fault(ExclusionKeyId key)
        {
            lock (mLock)
            {
                if (!mBusyKeys.Remove(key, out var parkedJobs)
                    || parkedJobs == null)
                    return 0;

                foreach (var job in parkedJobs)
                    RemoveParkedId(job.JobId);

                // Returns how many waiting jobs were discarded: three parked jobs give 3, and a
                // key with no waiters gives 0.
                return parkedJobs.Count;
            }
        }

        void Park(
            JobRequest request,
            ExclusionKeyId key,
            Queue<JobRequest> parkedJobs)
        {
            Queue<JobRequest> parked = parkedJobs
                ?? new Queue<JobRequest>();

            HashSet<Guid> parkedIds = mParked ?? new HashSet<Guid>();

            parked.Enqueue(request);
            parkedIds.Add(request.JobId);

            mBusyKeys[key] = parked;
            mParked = parkedIds;

            // A parked job no longer counts as active, so its id lives only in the parked set
            // until it is handed the key.
            mActive.Remove(request.JobId);
        }

        void RemoveParkedId(Guid jobId)
        {
            mParked.Remove(jobId);
            // Dropping the empty set lets TryReserve skip the lookup when nothing is parked.
            if (mParked.Count == 0)
                mParked = null;
        }

        readonly object mLock = new object();
        readonly Dictionary<ExclusionKeyId, Queue<JobRequest>> mBusyKeys =
            new Dictionary<ExclusionKeyId, Queue<JobRequest>>();

        readonly HashSet<Guid> mActive = new HashSet<Guid>();
        HashSet<Guid> mParked;
    }
}
