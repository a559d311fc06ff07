/*
 * Reads and writes a version number and a free-form data string at two levels: an organization's
 * repositories database and one repository's database chosen by RepId. It also loads and saves
 * license text at the repositories level.
 */
using Codice.CM.Common;

namespace Codice.CM.Data
{
    public interface IDatabaseInfo
    {
        void SetRepositoriesDatabaseVersion(uint orgId, int version);

        void SetRepositoryDatabaseVersion(uint orgId, RepId repId, int version);

        void SaveRepositoriesDatabaseInfoData(uint orgId, string data);

        void SaveRepositoryDatabaseInfoData(uint orgId, RepId repId, string data);

        int GetRepositoriesDatabaseVersion(uint orgId);

        int GetRepositoryDatabaseVersion(uint orgId, RepId repId);

        string GetRepositoriesDatabaseInfoData(uint orgId);

        string GetRepositoryDatabaseInfoData(uint orgId, RepId repId);

        string GetLicenseFromRepositories(uint orgId);

        void SaveLicenseToRepositories(uint orgId, string licensedata);
    }
}
