/*
 * Converts merge data into packed rows and appends them all in a single RowFile.Append call, so
 * they land next to each other in the file.
 */
using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Serializers
{
    /// <summary>
    /// Appends RevisionMergeRow rows to a revision merges data file.
    /// </summary>
    internal static class RevisionMergeWriter
    {
        internal static void Write(IList<RevisionMergeData> merges, IMemoryMappedStorageFile file)
        {
            RevisionMergeRow[] rows = new RevisionMergeRow[merges.Count];

            for (int i = 0; i < merges.Count; i++)
            {
                RevisionMergeData merge = merges[i];

                // The ids are narrowed to int to fit the 4-byte row fields. An empty list builds
                // an empty array and appends nothing.
                rows[i].SourceRevisionId = (int)merge.SourceRevisionId;
                rows[i].DestinationRevisionId = (int)merge.DestinationRevisionId;
                rows[i].Type = merge.Type;
                rows[i].DestinationChangesetId = (int)merge.DestinationChangesetId;
                rows[i].LinkRealizationId = (int)merge.LinkRealizationId;
            }

            RowFile<RevisionMergeRow>.Append(rows, file);
        }
    }
}
