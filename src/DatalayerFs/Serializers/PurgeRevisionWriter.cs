/*
 * Appends purge revision rows and changes the rows of one purge in place, either marking chosen
 * revisions as purged or deleting every row of the purge.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes PurgeRevisionRow rows. A deleted row keeps its place with a RevisionId of -1.
    /// </summary>
    internal static class PurgeRevisionWriter
    {
        internal static void Write(List<PurgeRevisionRow> rows, IMemoryMappedStorageFile file)
        {
            // An empty batch makes no append call.
            if (rows.Count == 0)
                return;

            RowFile<PurgeRevisionRow>.Append(rows, file);
        }

        internal static void SetRevisionsAsPurged(Guid purgeId, HashSet<int> revisionIds, IMemoryMappedStorageFile file)
        {
            RowFile<PurgeRevisionRow>.Update(
                new PredicateCondition<PurgeRevisionRow>((ref PurgeRevisionRow r) =>
                    revisionIds.Contains(r.RevisionId) && PurgeRevisionRow.GetPurgeId(ref r) == purgeId),
                file,
                PurgeRevisionReader.IsLive,
                (ref PurgeRevisionRow r) => r.IsPurged = true);
        }

        internal static void DeletePurgeRevisions(Guid purgeId, IMemoryMappedStorageFile file)
        {
            RowFile<PurgeRevisionRow>.Update(
                new PredicateCondition<PurgeRevisionRow>((ref PurgeRevisionRow r) =>
                    PurgeRevisionRow.GetPurgeId(ref r) == purgeId),
                file,
                PurgeRevisionReader.IsLive,
                (ref PurgeRevisionRow r) => r.RevisionId = -1);
        }
    }
}
