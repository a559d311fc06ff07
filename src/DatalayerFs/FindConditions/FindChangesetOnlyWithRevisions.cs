using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Provides building of the <see cref="IFindCondition{T}"/> instance that will return
    /// a list of only those changesets that have revisions associated.
    /// </summary>
    /// <remarks>
    /// Notice how shelve changesets will never be returned if this condition is included.
    /// That's because the DMS never contains revisions for shelve changesets.
    /// </remarks>
    internal static class FindChangesetOnlyWithRevisions
    {
        /// <summary>
        /// Builds a condition to return the list of changesets that have at least one revision associated.
        /// </summary>
        /// <param name="orgId">Organization id.</param>
        /// <param name="repId">Repository id.</param>
        /// <param name="storageFiles">Local storage files interface.</param>
        /// <returns>Find changesets by ids condition instance.</returns>
        internal static IFindCondition<ChangesetRow> Build(uint orgId, RepId repId, StorageFiles storageFiles)
        {
            // The revisions data file is read once, when the condition is built. The resulting id
            // set is a snapshot, and its memory grows with the number of distinct changesets read.
            List<RevisionRow> revs = RevisionReader.Read(null, storageFiles.GetRepositoryRevisionsDataFile(orgId, repId));

            HashSet<int> csetsWithRevisions = GetCsetsWithRevisions(revs);

            // FindByChangesetIds also drops state 2 rows, so only changesets that have revisions
            // and are not in state 2 match.
            return new FindByChangesetIds(csetsWithRevisions);
        }

        private static HashSet<int> GetCsetsWithRevisions(List<RevisionRow> revs)
        {
            HashSet<int> csets = new HashSet<int>();

            foreach (RevisionRow rev in revs)
            {
                // Many revisions in one changeset collapse into a single id. With no revisions the
                // set is empty, and every changeset is filtered out.
                csets.Add(rev.ChangesetId);
            }

            return csets;
        }
    }
}
