/*
 * Rejects inactive users while users are loaded. It asks an ISeidActivator about the organization
 * and user, and when the user is inactive it logs and throws a CmException that carries the user
 * data.
 */
using Codice.CM.Data;
using Codice.CM.Common;
using Codice.LogWrapper;

namespace SecurityManager.License
{
    internal class InactiveSeidChecker :
        Users.UserInfoLoader.InactiveSeidChecker
    {
        internal InactiveSeidChecker(ISeidActivator activator)
        {
            mActivator = activator;
        }

        void Users.UserInfoLoader.InactiveSeidChecker.CheckInactive(
            uint orgId, SEID user)
        {
            if (!mActivator.IsInactiveUser(orgId, user))
                return;

            mLog.InfoFormat("User inactive {0}", user.Data);

            // The exception is the only signal the caller gets; returning normally means the user
            // may proceed.
            throw new CmException("SECURITY_USER_INACTIVE", user.Data);
        }

        ISeidActivator mActivator;

        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}
