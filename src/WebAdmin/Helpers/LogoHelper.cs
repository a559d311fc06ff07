/*
 * Picks the file name of the logo image from the stored license. The public method reads the
 * license and maps its edition to a name, and the overloads append the license type, giving names
 * of the form logo-{edition}-{type}.svg. The license is read again on every call.
 */
using Codice.CM.Common;
using Codice.CM.ConfigureLoader;

namespace WebAdmin.Helpers
{
    public class LogoHelper
    {
        public static string GetImageName()
        {
            LicenseData licenseData = StoredLicenseRetriever.GetStoredLicense(0);
            if (licenseData == null)
                return string.Empty;

            // A missing license, or any edition other than the three listed, gives an empty string
            // instead of a file name.
            switch ((Edition)licenseData.Edition)
            {
                case Edition.Team:
                    return GetImageName("team", licenseData);
                case Edition.Enterprise:
                    return GetImageName("enterprise", licenseData);
                case Edition.Cloud:
                    return GetImageName("cloud", licenseData);
                default:
                    return string.Empty;
            }
        }

        private static string GetImageName(string editionName, LicenseData licenseData)
        {
            // Extended trial is tested before the builtin check, so a license that passes both
            // gets "extendedtrial"; for example, an Enterprise license that is only builtin yields
            // "logo-enterprise-trial.svg".
            if (LicenseDataReader.IsExtendedTrialLicense(licenseData))
                return GetImageName(editionName, "extendedtrial");

            if (LicenseDataReader.IsBuiltinLicense(licenseData))
                return GetImageName(editionName, "trial");

            return GetImageName(editionName, "commercial");
        }

        private static string GetImageName(string editionName, string licenseType)
        {
            return string.Format("logo-{0}-{1}.svg", editionName, licenseType);
        }
    }
}
