/*
 * Tracks which exclusion keys are held, the FIFO line of requests waiting on each, and which job
 * ids are running or waiting. Admit claims a free key or queues the request behind it. TryHandOff,
 * called when a job ends, passes the key to the oldest waiting request or frees it. Undo and Fault
 * drop a key together with its whole line. A key mapped to null means it is held with nobody
 * waiting, and mParked is null whenever no job waits anywhere.
 */
using System;
using System.Collections.Generic;

namespace Codice.CM.Server.Jobs
{
    // Owns the scheduler exclusion model: the waiting lines of the busy keys,
    // the parked set and the dispatched set. All reads and writes happen under
    // mLock, so the transitions below are safe for concurrent callers.
    internal class ExclusionTable
    {
        /// <summary>
        /// Fails for a parked id, and also for an id already active, since HashSet.Add returns
        /// false on a duplicate.
        /// </summary>
        internal bool TryReserve(Guid jobId)
        {
            lock (mLock)
            {
                if (mParked != null && mParked.Contains(jobId))
                    return false;

                return mActive.Add(jobId);
            }
        }

        internal void Release(Guid jobId)
        {
            lock (mLock)
            {
                mActive.Remove(jobId);
            }
        }

        internal Admission Admit(JobRequest request, ExclusionKeyId key)
        {
            lock (mLock)
            {
                // A missing key means nobody holds it; a present key, whether its value is null or
                // a queue, means it is held.
                if (!mBusyKeys.TryGetValue(key, out Queue<JobRequest> parkedJobs))
                {
                    // Null marks the key as held with an empty line, so a queue is allocated only
                    // once someone has to wait.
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

                if (!mBusyKeys.Remove(key, out Queue<JobRequest> parkedJobs) || parkedJobs == null)
                    return;

                foreach (JobRequest parked in parkedJobs)
                    RemoveParkedId(parked.JobId);
            }
        }

        /// <summary>
        /// The key must be present in mBusyKeys, or the indexer below throws KeyNotFoundException.
        /// With a line of [A, B], A is returned and made active, leaving [B]; the next call returns
        /// B and leaves null; the call after that frees the key.
        /// </summary>
        internal bool TryHandOff(Guid endedJobId, ExclusionKeyId key, out JobRequest next)
        {
            next = JobRequest.Empty;

            lock (mLock)
            {
                mActive.Remove(endedJobId);

                Queue<JobRequest> parkedJobs = mBusyKeys[key];

                if (parkedJobs == null)
                {
                    mBusyKeys.Remove(key);
                    return false;
                }

                next = parkedJobs.Dequeue();

                // Collapsing an emptied queue back to null makes the next end free the key instead
                // of calling Dequeue on an empty queue, which would throw.
                if (parkedJobs.Count == 0)
                    mBusyKeys[key] = null;

                RemoveParkedId(next.JobId);
                mActive.Add(next.JobId);
                return true;
            }
        }

        /// <summary>
        /// Returns how many waiting requests were discarded with the key; they leave the parked set
        /// but are neither handed back nor made active.
        /// </summary>
        internal int Fault(ExclusionKeyId key)
        {
            lock (mLock)
            {
                if (!mBusyKeys.Remove(key, out Queue<JobRequest> parkedJobs) || parkedJobs == null)
                    return 0;

                foreach (JobRequest parked in parkedJobs)
                    RemoveParkedId(parked.JobId);

                return parkedJobs.Count;
            }
        }

        internal int GetParkedCount()
        {
            lock (mLock)
            {
                return mParked == null ? 0 : mParked.Count;
            }
        }

        void Park(JobRequest request, ExclusionKeyId key, Queue<JobRequest> parkedJobs)
        {
            Queue<JobRequest> newParkedJobs = parkedJobs ?? new Queue<JobRequest>();
            HashSet<Guid> parked = mParked ?? new HashSet<Guid>();

            newParkedJobs.Enqueue(request);
            parked.Add(request.JobId);
            mBusyKeys[key] = newParkedJobs;
            mParked = parked;
            // A waiting job no longer counts as active, so a reservation it made is given up while
            // it waits.
            mActive.Remove(request.JobId);
        }

        /// <summary>
        /// Relies on mParked being non-null, which holds because every caller removes an id that
        /// was added when its request was parked.
        /// </summary>
        void RemoveParkedId(Guid jobId)
        {
            mParked.Remove(jobId);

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
