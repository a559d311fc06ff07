/*
 * Creates the job record in the store and then queues its request, so the consumer can read the
 * record. Set must be called with the queue before EnqueueJob, which uses it directly.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Data;

namespace Codice.CM.Server.Jobs
{
    public static class JobService
    {
        public static void Set(JobQueue jobQueue)
        {
            mJobQueue = jobQueue;
        }

        public static JobInfo EnqueueJob(
            uint orgId,
            JobOperationType operationType,
            string parameters,
            SEID owner)
        {
            Guid jobId = Guid.NewGuid();

            IJobStore jobStore = JobStoreFactory.Get();

            JobInfo jobInfo = jobStore.CreateJob(
                orgId, jobId, operationType, parameters, owner);

            mJobQueue.Enqueue(orgId, jobId);

            return jobInfo;
        }

        internal static JobQueue GetJobQueueForTesting()
        {
            return mJobQueue;
        }

        static JobQueue mJobQueue;
    }
}
