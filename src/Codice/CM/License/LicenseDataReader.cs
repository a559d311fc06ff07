using System;

using Codice.CM.Common;

namespace Codice.CM.ConfigureLoader
{
    /// <summary>
    /// Reads what a license says for display: its kind, its duration and its remaining days. A
    /// license limited by days runs from its generation date; one limited by date ends on its
    /// expiration date; an unlimited one never ends.
    /// </summary>
    public static class LicenseDataReader
    {
        /// <summary>
        /// The built-in trial is the evaluation license limited by days.
        /// </summary>
        public static bool IsBuiltinLicense(LicenseData licenseData)
        {
            return licenseData.LicenseType == EnumLicenseType.eltLimitedDays;
        }

        /// <summary>
        /// An extended trial is an evaluation license limited by days that lasts longer than the
        /// built-in trial.
        /// </summary>
        public static bool IsExtendedTrialLicense(LicenseData licenseData)
        {
            return licenseData.LicenseType == EnumLicenseType.eltLimitedDays &&
                licenseData.NumberOfDays > BUILTIN_TRIAL_DAYS;
        }

        public static bool IsExpiredLicense(LicenseData licenseData, DateTime now)
        {
            if (licenseData.LicenseType == EnumLicenseType.eltUnlimited)
                return false;

            return now > GetEndDate(licenseData);
        }

        /// <summary>
        /// The client name without its "[id]" prefix, e.g. "[7]Codice" gives "Codice".
        /// </summary>
        public static string GetLicensedTo(string clientName)
        {
            if (string.IsNullOrEmpty(clientName))
                return string.Empty;

            if (!clientName.StartsWith("["))
                return clientName;

            int end = clientName.IndexOf(']');
            return end < 0 ? clientName : clientName.Substring(end + 1);
        }

        public static int GetDays(LicenseData licenseData)
        {
            switch (licenseData.LicenseType)
            {
                case EnumLicenseType.eltLimitedDays:
                    return licenseData.NumberOfDays;
                case EnumLicenseType.eltLimitedDate:
                    return (int)(licenseData.ExpirationDate - licenseData.GenerationDate).TotalDays;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// 0 for an unlimited or expired license.
        /// </summary>
        public static int GetRemainingDays(LicenseData licenseData, DateTime now)
        {
            if (licenseData.LicenseType == EnumLicenseType.eltUnlimited)
                return 0;

            int days = (int)(GetEndDate(licenseData) - now).TotalDays;
            return days < 0 ? 0 : days;
        }

        static DateTime GetEndDate(LicenseData licenseData)
        {
            if (licenseData.LicenseType == EnumLicenseType.eltLimitedDays)
                return licenseData.GenerationDate.AddDays(licenseData.NumberOfDays);

            return licenseData.ExpirationDate;
        }

        const int BUILTIN_TRIAL_DAYS = 30;
    }
}
