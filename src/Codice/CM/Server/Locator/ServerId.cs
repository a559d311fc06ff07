/*
 * A static holder for the IProvider that hands out server ids. GetServerId and ClearOrganization
 * delegate to it. If no provider has been set by first use, a LocalServerId is installed.
 * SetProvider can replace the provider at any time, and the lock orders the swap against lookups.
 */
using System;

namespace Codice.CM.Server.Locator
{
    public static class ServerId
    {
        public interface IProvider
        {
            Guid GetServerId(uint orgId);
            void ClearOrganization(uint orgId);
        }

        public static void SetProvider(IProvider provider)
        {
            lock (mSyncLock)
            {
                mProvider = provider;
            }
        }

        public static void ClearOrganization(uint orgId)
        {
            GetProvider().ClearOrganization(orgId);
        }

        public static Guid GetServerId(uint orgId)
        {
            return GetProvider().GetServerId(orgId);
        }

        static IProvider GetProvider()
        {
            lock (mSyncLock)
            {
                if (mProvider == null)
                    mProvider = new LocalServerId();

                return mProvider;
            }
        }

        static IProvider mProvider;
        static object mSyncLock = new object();
    }
}
