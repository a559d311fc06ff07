/*
 * Provides one lazily created, process-wide LicenseManager through double-checked locking, so
 * concurrent first calls create a single instance. ResetForTesting clears it under the same lock,
 * and the next Get builds a new one.
 */
using Codice.CM.Server;

namespace SecurityManager.License
{
    public class LicenseManagerFactory
    {
        public static ILicenseManager Get()
        {
            if (mInstance == null)
            {
                lock (mSyncLock)
                {
                    if (mInstance == null)
                        mInstance = new LicenseManager();
                }
            }
            return mInstance;
        }

        static ILicenseManager mInstance = null;
        static object mSyncLock = new object();

        public static void ResetForTesting()
        {
            lock (mSyncLock)
            {
                mInstance = null;
            }
        }
    }
}
