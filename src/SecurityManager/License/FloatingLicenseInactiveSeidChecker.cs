/*
 * Links floating-license control to the user loader's inactive-user check. Rather than rejecting
 * anyone, it hands each checked user to FloatingLicenseControl.ReserveSpot and ignores the
 * organization id.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace SecurityManager.License
{
    internal class FloatingLicenseInactiveSeidChecker :
        Users.UserInfoLoader.InactiveSeidChecker
    {
        internal FloatingLicenseInactiveSeidChecker(
            FloatingLicenseControl control)
        {
            mControl = control;
        }

        void Users.UserInfoLoader.InactiveSeidChecker.CheckInactive(
            uint orgId, SEID user)
        {
            mControl.ReserveSpot(user);
        }

        FloatingLicenseControl mControl;
    }
}
