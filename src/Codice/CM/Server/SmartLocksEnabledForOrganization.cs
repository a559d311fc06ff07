/*
 * Decides for each organization whether smart locks apply: they do only when the server
 * configuration enables them and the organization is not in the legacy-locks set given to
 * Initialize. Initialize replaces the shared instance on every call, and Get returns null before
 * the first call.
 */
using System.Collections.Generic;

namespace Codice.CM.Server
{
    public class SmartLocksEnabledForOrganization : ISmartLocksEnabledForOrganization
    {
        public static void Initialize(
            HashSet<uint> orgsWithLegacyLocks)
        {
            mInstance = new SmartLocksEnabledForOrganization(
                orgsWithLegacyLocks);
        }

        public static ISmartLocksEnabledForOrganization Get()
        {
            return mInstance;
        }

        bool ISmartLocksEnabledForOrganization.IsEnabled(
            uint orgId)
        {
            return ServerConf.Get().IsSmartLocksEnabled() &&
                !mOrgsWithLegacyLocks.Contains(orgId);
        }

        private SmartLocksEnabledForOrganization(
            HashSet<uint> orgsWithLegacyLocks)
        {
            mOrgsWithLegacyLocks = orgsWithLegacyLocks;
        }

        private readonly HashSet<uint> mOrgsWithLegacyLocks;

        private static SmartLocksEnabledForOrganization mInstance;
    }
}
