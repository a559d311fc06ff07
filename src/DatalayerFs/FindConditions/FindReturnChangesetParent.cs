using System.Collections.Generic;

using Codice.CM.Common;

using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Provides building of the <see cref="IFindCondition{T}"/> instance that will return a
    /// list of changesets parents given their children changesets.
    /// </summary>
    internal static class FindReturnChangesetParent
    {
        /// <summary>
        /// Builds the condition to return the list of changesets parents given their children changesets.
        /// </summary>
        /// <param name="orgId">Organization id.</param>
        /// <param name="repId">Repository id.</param>
        /// <param name="childrenCondition">Condition to find the children changesets that have the target parents.</param>
        /// <param name="storageFiles">Local storage files interface.</param>
        internal static IFindCondition<ChangesetRow> Build(uint orgId, RepId repId,
            IFindCondition<ChangesetRow> childrenCondition, StorageFiles storageFiles)
        {
            // The children are read from the changesets file when the condition is built. The
            // parent set reflects that moment, and later writes are not seen by this instance.
            List<ChangesetRow> childrenCsets = ChangesetReader.Read(childrenCondition,
                storageFiles.GetRepositoryChangesetsFile(orgId, repId));

            // Children that share a parent collapse into one id. With no children the set is empty
            // and nothing matches.
            HashSet<int> parentCsetIds = GetParentCsetIds(childrenCsets);

            // FindByChangesetIds drops rows in state 2, so a parent in that state is not returned.
            return new FindByChangesetIds(parentCsetIds);
        }

        private static HashSet<int> GetParentCsetIds(List<ChangesetRow> childrenCsets)
        {
            HashSet<int> parentCsets = new HashSet<int>();

            foreach (ChangesetRow childCset in childrenCsets)
            {
                parentCsets.Add(childCset.ParentId);
            }

            return parentCsets;
        }
    }
}
