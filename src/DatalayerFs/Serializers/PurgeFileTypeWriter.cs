/*
 * Appends file-type rows, and deletes all rows of one purge by marking them in place.
 */
using System;
using System.Collections.Generic;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Writes PurgeFileTypeRow rows (see PurgeFileTypeReader).
    /// </summary>
    internal static class PurgeFileTypeWriter
    {
        internal static void Write(List<PurgeFileTypeRow> rows, IMemoryMappedStorageFile file)
        {
            // An empty batch makes no append call.
            if (rows.Count == 0)
                return;

            RowFile<PurgeFileTypeRow>.Append(rows, file);
        }

        internal static void DeletePurgeFileTypes(Guid purgeId, IMemoryMappedStorageFile file)
        {
            // Every live row of the purge gets a BeforeTimeStamp of -1, so readers skip it. The
            // row keeps its place, and the count of changed rows is dropped.
            RowFile<PurgeFileTypeRow>.Update(
                new PredicateCondition<PurgeFileTypeRow>((ref PurgeFileTypeRow r) =>
                    PurgeFileTypeRow.GetPurgeId(ref r) == purgeId),
                file,
                PurgeFileTypeReader.IsLive,
                (ref PurgeFileTypeRow r) => r.BeforeTimeStamp = -1);
        }
    }
}
