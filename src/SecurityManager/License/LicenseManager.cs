/*
 * Loads, checks, caches and periodically reloads the server license, and writes usage records to
 * the repositories database. Init loads and checks the license, then registers a scheduled
 * activity that calls Reload. Depending on configuration, the license comes from the testing
 * license, a preloaded internal license, the auto-renewal path (database copy or download) or the
 * license file. Only a license that passes LicenseStatusChecker replaces the cached one and sets
 * the server's maximum user count; a failing one puts the server into an invalid-license status.
 * Readers get copies built under mLock.
 */
using System;
using System.Collections.Generic;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;

using CommonInfoFactory = Codice.CM.Data.DatabaseInfoFactory;
using CommonInfoRetriever = Codice.CM.Data.RepositoryStoreFactory;
using CommonInfoQuery = Codice.CM.Data.RepositoryQueryFactory;

using Codice.CM.License;

namespace SecurityManager.License
{
    public class LicenseManager : ILicenseManager
    {
        private const int LICENSE_FREQ = 21600000;
        private ReloadLicenseActivity mReloadLicenseActivity;
        /// <summary>
        /// Cached license, guarded by mLock. It stays null until a checked load succeeds or
        /// GetLicense loads one lazily.
        /// </summary>
        private LicenseData mCurrentLicense = null;
        private LicenseData mInternalLicense = null;

        public void Init()
        {
            LoadLicense();
            RegisterActivities();
        }

        public LicenseData GetLicense()
        {
            return GetLicense(false);
        }

        public LicenseData GetLicense(bool bIsActualOlderDateNeeded)
        {
            // A new LicenseData is filled from the cache, so reassigning its fields leaves the
            // cached license alone. Members not copied here, such as MajorVersionSupported, keep
            // their defaults in the result.
            LicenseData result = new LicenseData();
            lock (mLock)
            {
                // This lazy load runs when nothing is cached yet. Unlike LoadAndCheckLicense, it
                // neither runs DoCheckLicense nor sets the maximum user count.
                if (mCurrentLicense == null)
                    mCurrentLicense = DoLoadLicense();

                if (mCurrentLicense == null)
                    return null;

                result.ClientName = mCurrentLicense.ClientName;
                result.ExpirationDate = mCurrentLicense.ExpirationDate;
                result.GenerationDate = mCurrentLicense.GenerationDate;
                result.LicenseType = mCurrentLicense.LicenseType;
                result.Edition = mCurrentLicense.Edition;
                result.NumberOfDays = mCurrentLicense.NumberOfDays;
                result.UserNumber = mCurrentLicense.UserNumber;
                result.Features = mCurrentLicense.Features;
                result.FloatingLeaseTimeInMinutes = mCurrentLicense.FloatingLeaseTimeInMinutes;
            }

            // Dates are replaced only when the caller asks and the license is limited by days;
            // every other case returns the copy unchanged.
            if (!bIsActualOlderDateNeeded ||
                result.LicenseType != EnumLicenseType.eltLimitedDays)
                return result;

            // The install date for organization 0 is looked up once and remembered. With
            // organizations configured no lookup happens, so the value stays DateTime.MinValue
            // unless it was set earlier, and both result dates take that value.
            if (mOlderInstallDate == DateTime.MinValue &&
                Organizations.AreConfigured() == false)
                mOlderInstallDate = LimitedByDaysLicenseRetriever.RetrieveOlderInstallDate(0);

            result.GenerationDate = mOlderInstallDate;
            result.ExpirationDate = mOlderInstallDate;
            return result;
        }

        /// <summary>
        /// Writes the bytes to the license file, then runs the same load and check as Init. The
        /// cached license changes only if the loaded license is valid.
        /// </summary>
        public void UpdateLicense(byte[] licenseData)
        {
            LicenseHelper.SaveLicenseToFile(licenseData);
            LoadAndCheckLicense();
        }

        public void SetRepositoriesUsageData(uint orgId)
        {
            // A new usage record has its install and last-usage dates set to now and its expiry
            // flag cleared, and is stored as the ciphered text from UsageInformation.ToString.
            UsageInformation usageInfo = new UsageInformation(DateTime.Now);
            CommonInfoFactory.Get().SaveRepositoriesDatabaseInfoData(orgId,
                usageInfo.ToString());
        }

        public void SetRepositoryUsageData(uint orgId, RepId repId)
        {
            UsageInformation usageInfo = new UsageInformation(DateTime.Now);
            CommonInfoFactory.Get().SaveRepositoryDatabaseInfoData(orgId, repId,
                usageInfo.ToString());
        }

        public void Reload()
        {
            ReloadAndCheckLicense();
        }

        bool DoCheckLicense(LicenseData lic)
        {
            LicenseStatus status = LicenseStatusChecker.CheckLicenseUsage(lic);

            if (status.Valid)
            {
                // A valid result also clears any earlier invalid-license server status.
                ServerStatus.Get().ResetLicenseStatus();
                return true;
            }

            SetServerInInvalidLicenseStatus(status);

            return false;
        }

        LicenseData DoLoadLicense()
        {
            // In unit-testing mode the testing license is cached directly and the user limit is
            // fixed at 5, ahead of every other source.
            if (ServerConf.UnitTesting)
            {
                ServerSettings.Get().SetMaxUserNumber(5);
                mCurrentLicense = LicenseHelper.LoadTestingLicense();
                return mCurrentLicense;
            }

            LicenseData internalLicense = mInternalLicense;

            if (internalLicense != null)
                return internalLicense;

            // The auto-renewal path is taken only when it is enabled and no organizations are
            // configured; otherwise the license file is read.
            LicenseData licenseData =
                LicenseHelper.IsAutoRenewalEnabled() &&
                !Organizations.AreConfigured()
                    ? GetAutoRenewedLicense()
                    : LicenseHelper.GetLicenseFromFile();

            return licenseData;
        }

        LicenseData GetAutoRenewedLicense()
        {
            // A database copy that exists and passes the usage check is returned without
            // downloading. CheckLicenseUsage accepts null, so a failed Retrieve simply falls
            // through to the download.
            bool databaseExists = CommonInfoRetriever.Get().RepositoriesDatabaseExists(0);

            if (databaseExists)
            {
                LicenseData databaseLicense =
                    DatabaseLicenseOperations.Retrieve(0);

                if (LicenseStatusChecker.CheckLicenseUsage(databaseLicense).Valid)
                    return databaseLicense;
            }

            byte[] downloadedData = LicenseDownloader.DownloadLicenseData();

            LicenseData result = GetLicense(downloadedData);

            // The bytes are saved only when the database exists and the download parsed into a
            // license, so unparsable data never replaces the stored copy.
            if (databaseExists && result != null)
                DatabaseLicenseOperations.Store(0, downloadedData);

            return result;
        }

        /// <summary>
        /// Calls to this method are left out of builds unless the DONT_LOAD_LIC symbol is defined;
        /// this is the only place mInternalLicense is assigned.
        /// </summary>
        [System.Diagnostics.Conditional("DONT_LOAD_LIC")]
        void DoLoadInternalLicense()
        {
            Console.WriteLine("using plastic scm testing license");

            mInternalLicense = LicenseHelper.LoadTestingLicense();
        }

        /// <summary>
        /// Scheduled reloads under auto-renewal use this method. It prefers the downloaded license
        /// and falls back to the database copy when the download fails or cannot be parsed. The
        /// database is rewritten only when LicensesAreEqual finds that the downloaded license
        /// differs from the stored one.
        /// </summary>
        private LicenseData DoLoadRenewLicense()
        {
            byte[] downloadedData = LicenseDownloader.DownloadLicenseData();

            LicenseData downloadedLicense = GetLicense(downloadedData);

            LicenseData databaseLicense =
                DatabaseLicenseOperations.Retrieve(0);

            if (downloadedLicense == null)
                return databaseLicense;

            if (LicensesAreEqual(downloadedLicense, databaseLicense))
                return downloadedLicense;

            DatabaseLicenseOperations.Store(0, downloadedData);

            return downloadedLicense;
        }

        internal void LoadLicense()
        {
            LoadAndCheckLicense();
        }

        void SetServerInInvalidLicenseStatus(LicenseStatus status)
        {
            ServerStatus.Get().SetLicenseWrongStatus(status.Exception);

            mLog.Fatal(status.LogError);

            // Only limited-by-days expirations mark the stored usage records, which makes
            // CheckLimitedByDays report expiry on later checks.
            if (!status.SetLimitedByDaysExpired)
                return;

            SetLimitedByDaysExpired();
        }

        bool LicensesAreEqual(LicenseData downloadedLicense, LicenseData databaseLicense)
        {
            if (downloadedLicense == null && databaseLicense == null)
                return true;

            if (downloadedLicense == null || databaseLicense == null)
                return false;

            // ClientName and FloatingLeaseTimeInMinutes are not compared, so a change in only
            // those fields does not rewrite the database copy.
            return downloadedLicense.UserNumber == databaseLicense.UserNumber &&
                downloadedLicense.LicenseType == databaseLicense.LicenseType &&
                downloadedLicense.Edition == databaseLicense.Edition &&
                downloadedLicense.ExpirationDate == databaseLicense.ExpirationDate &&
                downloadedLicense.NumberOfDays == databaseLicense.NumberOfDays &&
                downloadedLicense.GenerationDate == databaseLicense.GenerationDate &&
                downloadedLicense.Features == databaseLicense.Features;
        }

        void ReloadAndCheckLicense()
        {
            LicenseData license;
            // Unlike Init, a reload with auto-renewal enabled and no organizations downloads first
            // through DoLoadRenewLicense, instead of accepting a valid database copy.
            if (LicenseHelper.IsAutoRenewalEnabled() &&
                Organizations.GetIfConfigured() == null)
                license = DoLoadRenewLicense();
            else
                license = DoLoadLicense();

            // An invalid reloaded license leaves the previous cached license and user limit in
            // place, while the server status reports the failure.
            if (!DoCheckLicense(license))
                return;

            SetNewLicense(license);
        }

        void SetNewLicense(LicenseData lic)
        {
            lock (mLock)
            {
                mCurrentLicense = lic;

                // With the unlimited-users feature, the limit becomes Int32.MaxValue and the log
                // shows <UNLIMITED> instead of a number.
                bool isUnlimitedUsers = IsUnlimitedUsers(lic);

                int maxUsers = isUnlimitedUsers
                    ? Int32.MaxValue
                    : lic.UserNumber;

                ServerSettings.Get().SetMaxUserNumber(maxUsers);

                mLog.InfoFormat(
                    "License loaded. Users {0}; Type {1}; Generated {2}; Expires {3}; Client {4}; Features {5}",
                    isUnlimitedUsers ? "<UNLIMITED>" : maxUsers.ToString(),
                    lic.LicenseType, lic.GenerationDate, lic.ExpirationDate, lic.ClientName,
                    lic.Features);
            }
        }

        bool IsUnlimitedUsers(LicenseData lic)
        {
            return lic.IsEnabled(Features.UnlimitedUsers);
        }

        void LoadAndCheckLicense()
        {
            LicenseData license = DoLoadLicense();
            if (!DoCheckLicense(license))
                return;

            SetNewLicense(license);
        }

        void SetLimitedByDaysExpired()
        {
            // Organization 0 is used because LicenseStatusChecker refuses limited-by-days licenses
            // when organizations are configured.
            uint orgId = 0;
            UsageInformation info;
            // The expiry flag is written to the repositories-level record and then to each
            // repository's record. Records already marked, or whose usage cannot be read, are
            // skipped.
            if (UsageInformationChecker.TryGetRepositoriesUsage(
                    orgId, out info))
            {
                if (!info.LimitedDaysExpired)
                {
                    info.LimitedDaysExpired = true;
                    CommonInfoFactory.Get().SaveRepositoriesDatabaseInfoData(orgId,
                        info.ToString());
                }
            }

            List<RepId> repIdList = CommonInfoQuery.Get().GetRepIdList(orgId, null);

            foreach (RepId repId in repIdList)
            {
                if (UsageInformationChecker.TryGetRepositoryUsage(
                    orgId, repId, out info))
                {
                    if (!info.LimitedDaysExpired)
                    {
                        info.LimitedDaysExpired = true;
                        CommonInfoFactory.Get().SaveRepositoryDatabaseInfoData(orgId, repId,
                            info.ToString());
                    }
                }
            }
        }

        private void RegisterActivities()
        {
            lock (mLock)
            {
                // The flag, read under mLock, stops repeated calls from registering the activity
                // again once it has been cleared below.
                if (!mbNeedRegisterActivities)
                    return;

                mReloadLicenseActivity = new ReloadLicenseActivity(this);
                ActivityScheduler.Get().RegisterActivityStartExecuteNow(
                    mReloadLicenseActivity,
                    LICENSE_FREQ,
                    "Reload license");

                if (ServerConf.Get().IsEnterpriseSetup())
                {
                    mLog.InfoFormat("Enterprise setup. Usage and tracker disabled.");
                    return;
                }

                mbNeedRegisterActivities = false;
            }
        }

        /// <summary>
        /// Parses downloaded bytes the same way DatabaseLicenseOperations.Retrieve does, with FIPS
        /// compliance turning the reader flag off. Any parsing exception is logged and becomes
        /// null.
        /// </summary>
        LicenseData GetLicense(byte[] licenseData)
        {
            try
            {
                return LicenseReader.ReadLicenseData(
                    licenseData,
                    !ServerConf.Get().IsFIPSCompliant());
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat(
                    "Error decrypting the license data (autorenewal). Error: {0}",
                    ex.Message);
                mLog.DebugFormat("StackTrace: {0}", ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Remembered oldest install date for limited-by-days licenses; DateTime.MinValue means it
        /// has not been found yet.
        /// </summary>
        DateTime mOlderInstallDate = DateTime.MinValue;
        bool mbNeedRegisterActivities = true;
        object mLock = new object();

        static readonly ILog mLog = LogManager.GetLogger("LicenseManager");
    }
}
