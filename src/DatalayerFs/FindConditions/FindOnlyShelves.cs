using DatalayerFs.Serializers;

namespace DatalayerFs.FindConditions
{
    /// <summary>
    /// Finds shelve rows.
    /// </summary>
    internal class FindOnlyShelves : IFindCondition<ChangesetRow>
    {
        /// <summary>
        /// Tells whether the given changeset row is a shelve.
        /// </summary>
        /// <param name="current">Changeset to verify.</param>
        /// <returns>True if the given changeset is a shelve. False otherwise.</returns>
        bool IFindCondition<ChangesetRow>.Matches(ref ChangesetRow current)
        {
            // Branch -1 alone identifies a shelve. Row state is not checked, so incomplete shelves
            // match too.
            return current.BranchId == -1;
        }
    }
}
