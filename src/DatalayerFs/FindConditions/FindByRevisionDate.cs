using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// A revision takes the date of its changeset: the date condition picks the completed
    /// changesets once, when the filter is built, and revisions then match by changeset.
    /// </summary>
    internal static class FindByRevisionDate
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<long, bool> dateCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<ChangesetRow> condition =
                ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    new PredicateCondition<ChangesetRow>(
                    (ref ChangesetRow r) => dateCondition(r.TimeStamp)));

            HashSet<int> csetIds = new HashSet<int>();
            foreach (ChangesetRow cset in ChangesetReader.Read(
                condition, storageFiles.GetRepositoryChangesetsFile(orgId, repId)))
            {
                csetIds.Add(cset.ChangesetId);
            }

            return new FindByRevisionChangesetIds(csetIds);
        }
    }
}
