/*
 * Stores merge rules per organization name. A caller can read or replace the whole array, edit one
 * rule by its int id, create one, or delete a batch of ids. Repository renames go through a
 * numeric organization id instead of a name.
 */
namespace Codice.CM.Server.MergeRules
{
    public interface IStoreMergeRules
    {
        MergeRule[] Read(
            string organization);

        void Save(
            string organization,
            MergeRule[] mergeRules);

        bool Edit(
            string organization,
            int id,
            MergeRule mergeRule);

        MergeRule Create(
            string organization,
            MergeRule mergeRule);

        int[] Delete(
            string organization,
            int[] ids);

        void UpdateRepositoryName(
            uint orgId,
            string oldRepName,
            string newRepName);
    }
}
