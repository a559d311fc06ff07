/*
 * Gathers licence usage for an organization by reading the repositories-level usage record and the
 * record of each upgraded repository, reporting the earliest install date and whether any record
 * marks its limited days as expired. Each record is fetched as a string from the database info
 * provider and parsed into UsageInformation. Read or parse failures are logged and make the
 * overall result false, but the scan of the remaining repositories goes on.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;

namespace SecurityManager.License
{
    public static class UsageInformationChecker
    {
        /// <summary>
        /// Returns false if any record could not be read or parsed, even when later ones succeed.
        /// When no record supplies a date, olderInstallDate ends as DateTime.MinValue rather than
        /// the MaxValue starting value; a failed repositories-level read with no upgraded
        /// repositories returns false with MinValue.
        /// </summary>
        public static bool TryGetUsage(
            uint orgId,
            out DateTime olderInstallDate,
            out bool bLimitedByDaysExpired)
        {
            olderInstallDate = DateTime.MaxValue;
            bLimitedByDaysExpired = false;

            UsageInformation usage;
            bool bRetrieveSucceeded = TryGetRepositoriesUsage(
                orgId, out usage);

            if (bRetrieveSucceeded)
            {
                bLimitedByDaysExpired = usage.LimitedDaysExpired;
                olderInstallDate = usage.InstallDate;
            }

            var repIds = RepositoryQueryFactory.Get()
                .GetRepIdList(orgId, null);

            foreach (var repId in repIds)
            {
                // check whether repository is upgraded or not
                if (!UpgradeManagerFactory.Get()
                    .IsRepositoryUpgraded(repId))
                    continue;

                // A failing repository clears the success flag, but the others are still merged.
                if (!TryGetRepositoryUsage(orgId, repId, out usage))
                {
                    bRetrieveSucceeded = false;
                    continue;
                }

                // Keeps the minimum install date across records; the expired flag stays set once
                // any record sets it.
                if (usage.InstallDate < olderInstallDate)
                    olderInstallDate = usage.InstallDate;

                if (!bLimitedByDaysExpired && usage.LimitedDaysExpired)
                    bLimitedByDaysExpired = true;
            }

            if (olderInstallDate == DateTime.MaxValue)
                olderInstallDate = DateTime.MinValue;

            return bRetrieveSucceeded;
        }

        internal static bool TryGetRepositoriesUsage(
            uint orgId,
            out UsageInformation usage)
        {
            string sData;
            try
            {
                sData = DatabaseInfoFactory
                    .Get().GetRepositoriesDatabaseInfoData(orgId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was a problem trying to load database data for repositories. {0} {1}",
                    ex.Message, ex.StackTrace);
                usage = null;
                return false;
            }

            // RepId.Invalid marks the repositories-level record, so GetUsageSource names it
            // "repositories" in log messages.
            return TryGetUsageInformation(
                RepId.Invalid, sData, out usage);
        }

        internal static bool TryGetRepositoryUsage(
            uint orgId,
            RepId repId,
            out UsageInformation usage)
        {
            string sData;
            try
            {
                sData = DatabaseInfoFactory
                    .Get().GetRepositoryDatabaseInfoData(orgId, repId);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "There was a problem trying to load database data for repository {0}. {1} {2}",
                    repId, ex.Message, ex.StackTrace);
                usage = null;
                return false;
            }

            return TryGetUsageInformation(
                repId, sData, out usage);
        }

        /// <summary>
        /// Null or empty data, a constructor exception or a null result each yield false with usage
        /// null, after a Fatal log entry.
        /// </summary>
        static bool TryGetUsageInformation(
            RepId repId,
            string data,
            out UsageInformation usage)
        {
            usage = null;

            if (string.IsNullOrEmpty(data))
            {
                mLog.FatalFormat(
                    "Can't load information from {0}. The usage data is empty.",
                    GetUsageSource(repId));
                return false;
            }

            try
            {
                usage = new UsageInformation(data);
            }
            catch (Exception ex)
            {
                mLog.FatalFormat(
                    "Can't recover usage information from {0}. Error:{1}",
                    GetUsageSource(repId), ex.Message);
                return false;
            }

            if (usage == null)
            {
                mLog.FatalFormat(
                    "Can't recover usage information from {0}. The usage is empty.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives "rep:" plus the id for a real repository, and "repositories" for RepId.Invalid.
        /// </summary>
        static string GetUsageSource(RepId repId)
        {
            if (!RepId.Invalid.Equals(repId))
                return "rep:" + repId.ToString();

            return "repositories";
        }

        static readonly ILog mLog = LogManager.GetLogger("LicenseManager");
    }
}
