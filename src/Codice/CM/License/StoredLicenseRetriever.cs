using Codice.CM.Common;
using Codice.CM.Server;

using SecurityManager.License;

namespace Codice.CM.ConfigureLoader
{
    /// <summary>
    /// The license as stored for an organization: the copy kept in the database when the license
    /// is auto-renewed, else the license file. Null when there is none or it can't be read.
    /// </summary>
    public static class StoredLicenseRetriever
    {
        public static LicenseData GetStoredLicense(uint orgId)
        {
            if (LicenseHelper.IsAutoRenewalEnabled())
                return DatabaseLicenseOperations.Retrieve(orgId);

            return LicenseHelper.GetLicenseFromFile();
        }
    }
}
