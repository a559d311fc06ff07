/*
 * Serves job queries for one storage location. GetJobInfo forwards to DataQueries.JobQuery,
 * passing the storage files and SEID cache given at construction. The queue path comes straight
 * from the storage paths.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using DatalayerFs.Caches;

namespace DatalayerFs.Job
{
    internal class JobQuery : IJobQuery
    {
        internal JobQuery(
            StorageFiles storageFiles,
            SeidCache seidCache)
        {
            mStorageFiles = storageFiles;
            mSeidCache = seidCache;
        }

        JobInfo IJobQuery.GetJobInfo(
            uint orgId,
            Guid jobId)
        {
            // Both dependencies are handed over unchanged, so lookups share the same cache
            // instance as the rest of the layer.
            return DataQueries.JobQuery.GetJobInfo(
                orgId,
                jobId,
                mStorageFiles,
                mSeidCache);
        }

        string IJobQuery.GetJobQueuePath()
        {
            return mStorageFiles.Paths.GetJobQueueDirectory();
        }

        private readonly StorageFiles mStorageFiles;
        private readonly SeidCache mSeidCache;
    }
}
