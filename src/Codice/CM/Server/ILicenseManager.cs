/*
 * Declares license initialization, reload and update from raw bytes, and recording of usage data
 * for a whole organization or for one repository.
 */
namespace Codice.CM.Server
{
    public interface ILicenseManager
    {
        // Life cycle

        void Init();

        // Requests

        void Reload();

        Codice.CM.Common.LicenseData GetLicense();

        /// <summary>
        /// The overload above takes no flag; this one lets the caller pass
        /// bIsActualOlderDateNeeded.
        /// </summary>
        Codice.CM.Common.LicenseData GetLicense(bool bIsActualOlderDateNeeded);

        void UpdateLicense(byte[] licenseData);

        void SetRepositoriesUsageData(uint orgId);

        void SetRepositoryUsageData(uint orgId, Codice.CM.Common.RepId repId);
    }
}
