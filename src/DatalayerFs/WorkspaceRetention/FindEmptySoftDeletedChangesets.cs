/*
 * Returns the IDs of soft-deleted changesets that no revision refers to. Their IDs are gathered
 * into a set from the changesets file. A raw scan of the revisions file then removes each
 * referenced ID, and what remains is returned. Cancellation is checked once, before the scan.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.CompilerServices;
using DatalayerFs.FindConditions;
using DatalayerFs.Serializers;

namespace DatalayerFs.WorkspaceRetention;

internal static class FindEmptySoftDeletedChangesets
{
    internal static HashSet<int> Find(IMemoryMappedStorageFile changesetsFile, IMemoryMappedStorageFile revisionsFile, CancellationToken cancellationToken)
    {
        var changesetIds = GetSoftDeletedChangesetsIds(changesetsFile);
        // With nothing to filter, or cancellation already requested, an empty set is returned and
        // the revisions file is never opened.
        if (changesetIds.Count == 0 || cancellationToken.IsCancellationRequested)
        {
            return new HashSet<int>(0);
        }

        FilterChangesetsWithRevisions(changesetIds, revisionsFile);

        return changesetIds;
    }

    private static HashSet<int> GetSoftDeletedChangesetsIds(IMemoryMappedStorageFile changesetsFile)
    {
        var condition = new FindSoftDeletedChangesets();
        var changesets = ChangesetReader.Read(condition, changesetsFile);
        return changesets
            .Select(cset => cset.ChangesetId)
            .ToHashSet();
    }

    private static unsafe void FilterChangesetsWithRevisions(HashSet<int> changesetIds, IMemoryMappedStorageFile revisionsFile)
    {
        const long recordLength = 74;
        const long headerOffset = 10;

        var basePointer = revisionsFile.AcquireReadPointer(out var length);
        try
        {
            // Records are read at a 74-byte stride after the header, so the third starts at 10 +
            // 2*74 = 158.
            for (var offset = headerOffset; offset < length; offset += recordLength)
            {
                var revision = Unsafe.Read<RevisionRow>(basePointer + offset);
                // Rows with a negative Id do not count as references.
                if (revision.Id < 0 || !changesetIds.Contains(revision.ChangesetId)) continue;

                changesetIds.Remove(revision.ChangesetId);
                // Once every ID is matched, the rest of the file cannot change the result.
                if (changesetIds.Count == 0) break;
            }
        }
        finally
        {
            // Runs even if reading throws, so the acquired pointer is released.
            revisionsFile.ReleaseReadPointer();
        }
    }
}
