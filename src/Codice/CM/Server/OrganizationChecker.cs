/*
 * Holds one process-wide organization checker, set by Initialize and used by
 * CheckOrganizationStatus; while none is set, checks do nothing.
 */
namespace Codice.CM.Server
{
    public static class OrganizationChecker
    {
        static IOrganizationChecker mChecker;

        public static void Initialize(IOrganizationChecker checker)
        {
            lock (mSyncLock)
            {
                mChecker = checker;
            }
        }

        public static void CheckOrganizationStatus(string organization)
        {
            // The reference is read under the lock but the checker is called outside it, so a slow
            // check does not block Initialize.
            IOrganizationChecker checker = GetChecker();
            if (checker == null)
                return;

            checker.CheckOrganization(organization);
        }

        static IOrganizationChecker GetChecker()
        {
            lock (mSyncLock)
            {
                return mChecker;
            }
        }

        static object mSyncLock = new object();
    }
}
