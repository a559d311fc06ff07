/*
 * Copies file revision data from a reader to a writer, using the configured number of transfer
 * threads. Progress is reported on a fresh IntroducingData status installed on the operation. Each
 * written chunk calls UpdateSaveDataStatus.Update under the shared lock, which adds its bytes to a
 * running total and turns that into a percentage. On failure the operation gets an error status
 * holding the unwrapped exception, and the exception is rethrown.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Common.Replication;
using Codice.LogWrapper;
using Codice.CM.Server.Replication.Data;
using Codice.CM.Server.Replication.TransferData;

namespace Codice.CM.Server.Replication
{
    internal static class IntroduceData
    {
        internal class UpdateSaveDataStatus
        {
            internal UpdateSaveDataStatus(ReplicationStatus status, object syncLock)
            {
                mStatus = status;
                mLock = syncLock;
            }

            internal void Update(long size, long totalRevsSize)
            {
                long sizeRevsWritten = 0;

                long totalSizeRevs = 0;

                lock (mLock)
                {
                    // Updates are ignored once this status object has moved off IntroducingData.
                    if (mStatus.Status != EnumReplicationStatus.IntroducingData)
                        return;

                    mSizeRevsWritten += size;

                    if (totalRevsSize == 0)
                    {
                        mStatus.Progress = 0;
                    }
                    else
                    {
                        // Percentage from the running total: for example, 30 MB written out of 120
                        // MB gives 25. A total of zero gives 0, which avoids dividing by zero.
                        mStatus.Progress = (int)(mSizeRevsWritten * 100 / totalRevsSize);
                    }

                    sizeRevsWritten = mSizeRevsWritten;
                    totalSizeRevs = totalRevsSize;

                    if (mStatus.Info == null)
                        mStatus.Info = new ReplicatedDataInfo();

                    // The written and total byte counts are stored in CreatedACLs and
                    // CreatedAttributeReals, respectively.
                    mStatus.Info.CreatedACLs = mSizeRevsWritten;
                    mStatus.Info.CreatedAttributeReals = totalRevsSize;
                }

                // Logging happens outside the lock, using the values copied inside it.
                mLog.DebugFormat("Replication written {0} Mb of {1} Mb total",
                    sizeRevsWritten / 1024 / 1024,
                    totalSizeRevs / 1024 / 1024);
            }

            readonly ReplicationStatus mStatus;
            readonly object mLock;

            long mSizeRevsWritten;
        }

        internal static void Run(
            List<RevisionInfo> fileRevs,
            IReplicationDataReader reader,
            IReplicationDataWriter writer,
            object syncLock,
            ReplicationOperation replicationOperation)
        {
            ReplicationStatus status = new ReplicationStatus();
            status.Status = EnumReplicationStatus.IntroducingData;

            replicationOperation.SetStatus(status);

            UpdateSaveDataStatus updateStatus = new UpdateSaveDataStatus(status, syncLock);

            try
            {
                Transfer.Run(fileRevs,
                             reader, writer, updateStatus.Update,
                             ServerConf.Get().GetReplicaDataTransferThreads());
            }
            catch (Exception ex)
            {
                // An AggregateException from the parallel transfer is unwrapped to its inner
                // exception for the error status. The bare throw still rethrows the original
                // exception.
                if (ex is AggregateException && ex.InnerException != null)
                    ex = ex.InnerException;

                replicationOperation.SetErrorStatus(ex);

                throw;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Replication");
    }
}
