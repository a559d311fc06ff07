using System;
using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// A label is on the branch of the changeset it marks: the branch condition picks the
    /// changesets once, when the filter is built, and labels then match by changeset.
    /// </summary>
    internal static class FindByLabelBranch
    {
        internal static IFindCondition<LabelRow> Build(
            uint orgId,
            RepId repId,
            Func<int, bool> brIdCondition,
            StorageFiles storageFiles)
        {
            List<int> csetIds = new List<int>();
            foreach (ChangesetRow cset in ChangesetReader.Read(
                new FindByChangesetBranchIdCondition(brIdCondition),
                storageFiles.GetRepositoryChangesetsFile(orgId, repId)))
            {
                csetIds.Add(cset.ChangesetId);
            }

            return new FindByLabelChangesetIds(csetIds);
        }
    }
}
