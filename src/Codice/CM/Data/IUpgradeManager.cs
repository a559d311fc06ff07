/*
 * Upgrades repositories as one batch, reporting a bool, and checks whether one repository, given
 * by id, is upgraded.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IUpgradeManager
    {
        bool UpgradeRepositories();
        bool IsRepositoryUpgraded(RepId repId);
    }
}
