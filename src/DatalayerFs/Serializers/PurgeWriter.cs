using System;

using Codice.CM.Common.Purge;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes PurgeRow rows and moves purges from one status to the next.
    /// </summary>
    internal static class PurgeWriter
    {
        internal static void Write(PurgeRow purge, IMemoryMappedStorageFile file)
        {
            RowFile<PurgeRow>.Append(ref purge, file);
        }

        /// <summary>
        /// Sets the status to 'to' only when the purge is in 'from'; false otherwise.
        /// </summary>
        internal static bool UpdatePurgeStatus(Guid purgeId, PurgeStatus from, PurgeStatus to, IMemoryMappedStorageFile file)
        {
            return Update(purgeId, file,
                (ref PurgeRow r) => r.Status == (int)from,
                (ref PurgeRow r) => r.Status = (int)to);
        }

        internal static void SetAsReadyToPurge(Guid purgeId, long calculationTimestamp, IMemoryMappedStorageFile file)
        {
            Update(purgeId, file, null, (ref PurgeRow r) =>
            {
                r.Status = (int)PurgeStatus.ReadyToPurge;
                r.CalculationTimeStamp = calculationTimestamp;
            });
        }

        /// <summary>
        /// A purge that is ready is queued to run at scheduleTimestamp; false when it is not ready.
        /// </summary>
        internal static bool QueuePurgeRequest(Guid purgeId, long scheduleTimestamp, IMemoryMappedStorageFile file)
        {
            return Update(purgeId, file,
                (ref PurgeRow r) => r.Status == (int)PurgeStatus.ReadyToPurge,
                (ref PurgeRow r) =>
                {
                    r.Status = (int)PurgeStatus.PurgeQueued;
                    r.CalculationTimeStamp = scheduleTimestamp;
                });
        }

        internal static void CompletePurge(Guid purgeId, long endTimestamp, IMemoryMappedStorageFile file)
        {
            Update(purgeId, file, null, (ref PurgeRow r) =>
            {
                r.Status = (int)PurgeStatus.PurgeCompleted;
                r.EndTimeStamp = endTimestamp;
            });
        }

        /// <summary>
        /// False when there is no such purge, or it is being deleted already.
        /// </summary>
        internal static bool SetAsDeleting(Guid purgeId, IMemoryMappedStorageFile file)
        {
            return Update(purgeId, file,
                (ref PurgeRow r) => r.Status != (int)PurgeStatus.Deleting,
                (ref PurgeRow r) => r.Status = (int)PurgeStatus.Deleting);
        }

        /// <summary>
        /// The row keeps its place, with a RepId of -1.
        /// </summary>
        internal static void DeletePurge(Guid purgeId, IMemoryMappedStorageFile file)
        {
            Update(purgeId, file, null, (ref PurgeRow r) => r.RepId = uint.MaxValue);
        }

        static bool Update(Guid purgeId, IMemoryMappedStorageFile file, RowPredicate<PurgeRow> when, RowUpdater<PurgeRow> change)
        {
            return RowFile<PurgeRow>.Update(
                new PredicateCondition<PurgeRow>((ref PurgeRow r) =>
                    PurgeRow.GetId(ref r) == purgeId && (when == null || when(ref r))),
                file,
                PurgeReader.IsLive,
                change) > 0;
        }
    }
}
