using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// A revision takes the owner of its changeset: the owner condition picks the completed
    /// changesets once, when the filter is built, and revisions then match by changeset.
    /// </summary>
    internal static class FindByRevisionOwner
    {
        internal static IFindCondition<RevisionRow> Build(
            uint orgId,
            RepId repId,
            Func<string, bool> ownerNameCondition,
            StorageFiles storageFiles)
        {
            IFindCondition<ChangesetRow> condition =
                ChangesetFindConditionBuilder.AddCompletedCsetCondition(
                    FindByChangesetOwner.Build(orgId, repId, ownerNameCondition, storageFiles));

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
