/*
 * Looks up the first recorded install date for an organization from its usage information and logs
 * the result. The return value of TryGetUsage is ignored. An out value of DateTime.MinValue is
 * treated as no date found and is returned unchanged.
 */
using System;
using Codice.LogWrapper;

namespace SecurityManager.License
{
    static class LimitedByDaysLicenseRetriever
    {
        internal static DateTime RetrieveOlderInstallDate(uint orgId)
        {
            DateTime installdate;
            bool daysExpired;

            UsageInformationChecker.TryGetUsage(orgId,
                out installdate, out daysExpired);

            if (installdate == DateTime.MinValue)
            {
                mLog.Error("Unable to retrieve the oldest installation date. " +
                    "No installation date can be detected.");
                return installdate;
            }

            mLog.ErrorFormat("Unable to retrieve the oldest installation date. " +
                "Used the oldest detected installation date {0}.", installdate);
            return installdate;
        }

        static readonly ILog mLog =
             LogManager.GetLogger("LicenseManager");
    }
}
