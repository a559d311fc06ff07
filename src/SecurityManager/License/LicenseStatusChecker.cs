/*
 * Decides whether a license may be used and describes the failure when it may not. It checks, in
 * order, for a null license, a remotely disabled license under auto-renewal, and then the rules
 * for each license type. Unlimited licenses must support the server assembly's major version.
 * Date-limited licenses must not be past their expiration plus a 15-day grace period. Day-limited
 * licenses count from the first recorded usage of organization 0 and are refused when
 * organizations are configured. Every outcome is a new LicenseStatus.
 */
using System;
using Codice.CM.Common;
using Codice.CM.Server;
using LicenseHelper = Codice.CM.Server.LicenseHelper;

namespace SecurityManager.License
{
    static class LicenseStatusChecker
    {
        const int LICENSE_GRACE_PERIOD_DAYS = 15;

        internal static LicenseStatus CheckLicenseUsage(LicenseData lic)
        {
            if (lic == null)
                return GetMissingLicenseStatus();

            if (LicenseHelper.IsAutoRenewalEnabled()
                && LicenseHelper.IsRemotelyDisabledLicense(lic))
                return BuildRemotelyDisabledStatus();

            // Any type other than unlimited or limited by date falls through to the
            // limited-by-days rules.
            if (lic.LicenseType == EnumLicenseType.eltUnlimited)
                return CheckUnlimited(lic);

            if (lic.LicenseType == EnumLicenseType.eltLimitedDate)
                return CheckLimitedByDate(lic);

            if (Organizations.GetIfConfigured() != null)
            {
                return new LicenseStatus
                {
                    Valid = false,
                    LogError = "License limited by days is not supported working with organizations",
                };
            }

            return CheckLimitedByDays(0, lic);
        }

        static LicenseStatus GetMissingLicenseStatus()
        {
            LicenseStatus result = new LicenseStatus();
            result.Valid = false;

            // Only the log text depends on auto-renewal; the exception is the same in both cases.
            if (LicenseHelper.IsAutoRenewalEnabled())
            {
                result.LogError = "Can't download a valid license from the Plastic SCM website.";
            }
            else
            {
                result.LogError = "Can't locate license file plasticd.lic.";
            }

            result.Exception = new CmException("LICENSE_NOT_FOUND");

            return result;
        }

        static LicenseStatus CheckUnlimited(LicenseData lic)
        {
            // Example: a license supporting major version 7 passes on a server assembly with major
            // version 7 or lower, and fails on 8.
            if (lic.MajorVersionSupported >= GetServerMajorVersion())
                return BuildValidLicenseStatus();

            return BuildVersionInvalidStatus(lic);
        }

        static int GetServerMajorVersion()
        {
            return typeof(LicenseStatusChecker).Assembly.
                GetName().Version.Major;
        }

        static LicenseStatus CheckLimitedByDate(LicenseData lic)
        {
            if (!IsLicenseExpired(lic.ExpirationDate))
                return BuildValidLicenseStatus();

            return BuildDateExpiredStatus(lic.ExpirationDate);
        }

        static LicenseStatus CheckLimitedByDays(uint orgId, LicenseData lic)
        {
            DateTime firstUsage;
            bool daysExpired;

            // Usage that cannot be read is reported as corrupted license info, not as an expired
            // license.
            if (!UsageInformationChecker.TryGetUsage(
                    orgId, out firstUsage, out daysExpired))
                return BuildUsageCannotBeLoadedStatus();

            // An expiry recorded earlier wins even if the day count would still allow use, and the
            // marking flag stays set.
            if (daysExpired)
                return BuildLicenseDaysExpired();

            // Example: with first usage on day 0 and 30 licensed days, the end date is day 30, and
            // the license stays valid until the 15-day grace period ends after day 45.
            DateTime endDate = firstUsage.AddDays(lic.NumberOfDays);

            if (!IsLicenseExpired(endDate))
                return BuildValidLicenseStatus();

            LicenseStatus result = BuildDateExpiredStatus(endDate);
            // Tells LicenseManager to write the expiry into the stored usage records.
            result.SetLimitedByDaysExpired = true;
            return result;
        }

        static LicenseStatus BuildUsageCannotBeLoadedStatus()
        {
            return new LicenseStatus
            {
                Valid = false,
                Exception = new Exception(
                    "The license info is corrupted. " +
                    "Please contact support@vendor.example " +
                    "for further info."),
                LogError = "The usage cannot be loaded.",
            };
        }

        static LicenseStatus BuildRemotelyDisabledStatus()
        {
            LicenseStatus result = new LicenseStatus();
            result.Valid = false;
            result.LogError = "The license has been deactivated remotely";
            result.Exception = new CmException("LICENSE_REMOTELY_DISABLED");
            return result;
        }

        static LicenseStatus BuildVersionInvalidStatus(LicenseData lic)
        {
            short licMajorVersion = lic.MajorVersionSupported;
            // A stored major version of 0 is shown as 5 only in this message; the comparison in
            // CheckUnlimited used the stored 0.
            if (licMajorVersion == 0)
                licMajorVersion = 5;

            LicenseStatus result = new LicenseStatus();
            result.Valid = false;
            result.LogError = "Your license is not valid for the current server major version";
            result.Exception = new CmException("LICENSE_VERSION_INVALID",
                String.Format("{0}.x", licMajorVersion),
                String.Format("{0}.x", GetServerMajorVersion()));
            return result;
        }

        static LicenseStatus BuildDateExpiredStatus(DateTime endDate)
        {
            LicenseStatus result = new LicenseStatus();
            result.Valid = false;
            result.Exception = new CmException("LICENSE_DATE_EXPIRED",
                endDate.ToShortDateString());
            result.LogError = string.Format(
                "License has expired. Expiration date {0}",
                endDate.ToShortDateString());
            return result;
        }

        static LicenseStatus BuildLicenseDaysExpired()
        {
            LicenseStatus result = new LicenseStatus();
            result.Valid = false;
            result.Exception = new CmException("LICENSE_DAYS_EXPIRED");
            result.LogError = "Limited by days evaluation licenses are not available anymore";
            result.SetLimitedByDaysExpired = true;
            return result;
        }

        static LicenseStatus BuildValidLicenseStatus()
        {
            LicenseStatus result = new LicenseStatus();
            result.Valid = true;
            return result;
        }

        static bool IsLicenseExpired(DateTime expirationDate)
        {
            // A license counts as expired only when local time is strictly later than the
            // expiration date plus 15 days.
            return DateTime.Now > expirationDate.AddDays(LICENSE_GRACE_PERIOD_DAYS);
        }
    }
}
