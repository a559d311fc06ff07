/*
 * Reads license details into a view model and manages the license and token files on disk. Load
 * copies fields from the license data, computes expiry and remaining days with the clock the
 * caller supplies, and reads the token file. The other methods overwrite or remove files at paths
 * the caller passes.
 */
using System;
using System.IO;

using Codice.CM.Common;
using Codice.CM.ConfigureLoader;
using WebAdmin.License.Models;

namespace WebAdmin.License.Controllers
{
    public static class LicenseConfiguration
    {
        /// <summary>
        /// now is passed in rather than read here, so expiration and remaining days are computed
        /// against one instant the caller chooses.
        /// </summary>
        public static LicenseModel Load(
            LicenseData licenseData, string tokenFile, DateTime now)
        {
            LicenseModel result = new LicenseModel();

            // With no license data, the model keeps its defaults: false flags, zero counts and
            // null strings.
            if (licenseData == null)
                return result;

            result.IsTrialLicense =
                LicenseDataReader.IsBuiltinLicense(licenseData);
            result.IsExtendedTrialLicense =
                LicenseDataReader.IsExtendedTrialLicense(licenseData);
            result.IsExpired =
                LicenseDataReader.IsExpiredLicense(licenseData, now);
            result.Product = (Edition)licenseData.Edition;
            result.LicensedTo =
                LicenseDataReader.GetLicensedTo(licenseData.ClientName);
            result.LicensedUsers = licenseData.UserNumber;
            result.LicenseType = GetLicenseType(licenseData);
            result.ExpirationDate = licenseData.ExpirationDate;
            result.LicenseToken = GetLicenseToken(tokenFile);
            result.DurationInDays = LicenseDataReader.GetDays(licenseData);
            result.RemainingDays = LicenseDataReader.GetRemainingDays(licenseData, now);
            return result;
        }

        internal static void SaveLicenseToken(string tokenFile, string token)
        {
            if (string.IsNullOrEmpty(token) && File.Exists(tokenFile))
                File.Delete(tokenFile);

            File.WriteAllText(tokenFile, token);
        }

        internal static void DeleteLicenseFile(string licenseFile)
        {
            DeleteFileIsExists(licenseFile);
        }

        internal static void DeleteLicenseToken(string tokenFile)
        {
            DeleteFileIsExists(tokenFile);
        }

        /// <summary>
        /// Only the unlimited license type maps to Perpetual; every other value maps to
        /// Subscription.
        /// </summary>
        static LicenseType GetLicenseType(LicenseData licenseData)
        {
            if (licenseData.LicenseType == Codice.CM.Common.EnumLicenseType.eltUnlimited)
                return LicenseType.Perpetual;

            return LicenseType.Subscription;
        }

        /// <summary>
        /// A missing file yields an empty token; otherwise surrounding whitespace and line breaks
        /// are trimmed from the contents.
        /// </summary>
        static string GetLicenseToken(string tokenFile)
        {
            if (!File.Exists(tokenFile))
                return string.Empty;

            return File.ReadAllText(tokenFile).Trim();
        }

        static void DeleteFileIsExists(string file)
        {
            if (!File.Exists(file))
                return;

            File.Delete(file);
        }
    }
}
