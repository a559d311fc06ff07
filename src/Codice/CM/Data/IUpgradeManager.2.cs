using Codice.CM.Common;

namespace Codice.CM.Data
{
    /// <summary>
    /// In charge of managing the migration process between server data copies created with different
    /// versions of Plastic SCM.
    /// </summary>
    public interface IUpgradeManager
    {
        /// <summary>
        /// Migrate all the repositories in the server from a previous version
        /// to the current one.
        /// </summary>
        /// <returns>True if all the repositories were migrated; False, otherwise.</returns>
        bool UpgradeRepositories();

        /// <summary>
        /// Checks whether or not a given repository is fully migrated.
        /// </summary>
        /// <param name="repId">The identifier of a given repository.</param>
        /// <returns>True if the repository is fully migrated; False, otherwise.</returns>
        bool IsRepositoryUpgraded(RepId repId);
    }
}
