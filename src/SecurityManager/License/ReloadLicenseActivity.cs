/*
 * Scheduled activity that reloads the license through LicenseManager.Reload on each run, without
 * consulting the cancellation token.
 */
using System.Threading;
using Codice.CM.Server;

namespace SecurityManager.License
{
    internal class ReloadLicenseActivity : IScheduledActivity
    {
        private LicenseManager mLicenseManager;

        internal ReloadLicenseActivity(LicenseManager licenseManager)
        {
            mLicenseManager = licenseManager;
        }

        public void Execute(CancellationToken cancellationToken)
        {
            mLicenseManager.Reload();
        }
    }
}
