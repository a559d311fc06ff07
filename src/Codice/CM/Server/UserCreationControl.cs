/*
 * Decides whether a user identity (SEID) may be created, activated or deactivated under the
 * current license mode, and lists active and inactive users. The static mControl field selects the
 * mode on every call. While it is null, the nested Fixed class counts users through the caller's
 * ISeidActivator against maxUsers. Once InitForFloatingLicense stores a FloatingLicenseControl,
 * the nested Floating class reserves spots on it instead. InitForFixedLicense switches back by
 * clearing the field. SetAsLocalOnlyServerEdition lifts the user limit for creations in fixed
 * mode.
 */
using System;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.LogWrapper;
using SecurityManager;

namespace Codice.CM.Server
{
    public static class UserCreationControl
    {
        public static void InitForFixedLicense()
        {
            mControl = null;
        }

        public static void InitForFloatingLicense(FloatingLicenseControl control)
        {
            mControl = control;
        }

        /// <summary>
        /// Whether a user counts toward the license. CanCreateSeid takes the requested status and
        /// reports the one actually granted through its out parameter.
        /// </summary>
        public enum SeidStatus
        {
            Active,
            Inactive
        }

        /// <summary>
        /// What happens when an active creation cannot simply be granted. Force throws
        /// USERS_EXCEEDED in fixed mode and reserves a spot in floating mode. DontForce downgrades
        /// the result to Inactive.
        /// </summary>
        public enum Active
        {
            Force,
            DontForce
        }

        internal static void SetAsLocalOnlyServerEdition()
        {
            // The flag is only ever set to true. In fixed mode it lets every active creation pass
            // the limit check, but activation checks still count users.
            mIsLocalOnlyEditionServer = true;
        }

        public static void CanCreateSeid(
            uint orgId,
            ISeidActivator seidActivator,
            int maxUsers,
            SEID seid,
            SeidStatus requested,
            Active active,
            out SeidStatus actual)
        {
            // Groups, the everybody identity and the owner identity are created inactive in either
            // mode, whatever was requested, so they never consume a license.
            if (CreateInactive(seid))
            {
                actual = SeidStatus.Inactive;
                return;
            }

            if (mControl == null)
            {
                Fixed.CanCreateSeid(orgId, seidActivator, maxUsers,
                    seid, requested, active, mIsLocalOnlyEditionServer,
                    out actual);
                return;
            }

            Floating.CanCreateSeid(mControl, seid, requested, active, out actual);
        }

        public static void CheckCanActivateSeid(
            uint orgId,
            ISeidActivator seidActivator,
            int maxUsers,
            SEID user)
        {
            if (mControl == null)
            {
                Fixed.CheckCanActivateSeid(orgId, seidActivator, maxUsers, user);
                return;
            }

            Floating.CheckCanActivateSeid(user);
        }

        public static void CheckCanDeactivateSeid(
            uint orgId,
            ISeidActivator seidActivator,
            SEID user)
        {
            if (mControl == null)
            {
                Fixed.CheckCanDeactivateSeid(orgId, seidActivator, user);
                return;
            }

            Floating.CheckCanDeactivateSeid(user);
        }

        public static SEID[] GetActiveUsers(
            uint orgId,
            ISeidActivator seidActivator)
        {
            if (mControl == null)
                return Fixed.GetActiveUsers(orgId, seidActivator);

            return Floating.GetActiveUsers(mControl);
        }

        public static SEID[] GetInactiveUsers(
            uint orgId,
            ISeidActivator seidActivator)
        {
            if (mControl == null)
                return Fixed.GetInactiveUsers(orgId, seidActivator);

            return Floating.GetInactiveUsers();
        }

        static bool CreateInactive(SEID seid)
        {
            if (seid.IsGroup)
                return true;

            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return true;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return true;

            return false;
        }

        static class Fixed
        {
            internal static void CanCreateSeid(
                uint orgId,
                ISeidActivator seidActivator,
                int maxUsers,
                SEID seid,
                SeidStatus requested,
                Active active,
                bool bIsLocalOnlyEditionServer,
                out SeidStatus actual)
            {
                // The granted status starts as the requested one. An inactive request, or an
                // active one within the limit, is returned unchanged.
                actual = requested;

                if (requested == SeidStatus.Inactive)
                    return;

                if (CanCreateActiveSEID(
                    orgId, seidActivator, seid, maxUsers, bIsLocalOnlyEditionServer) == Result.CanCreate)
                    return;

                // Over the limit, DontForce still creates the SEID but as inactive, while Force
                // makes the whole creation fail.
                if (active == Active.DontForce)
                {
                    actual = SeidStatus.Inactive;
                    return;
                }

                throw new CmException("USERS_EXCEEDED");
            }

            internal static void CheckCanActivateSeid(
                uint orgId,
                ISeidActivator seidActivator,
                int maxUsers,
                SEID user)
            {
                // This manages the case when the user is already active
                if (IsUserAlreadyActive(orgId, seidActivator, user))
                    throw new CmException("USER_ALREADY_ACTIVATED", user.Data);

                // This checks we don't exceed max users when user is inactive or non-existent
                CheckUsersExceeded(orgId, seidActivator, user, maxUsers);
            }

            internal static void CheckCanDeactivateSeid(
                uint orgId, 
                ISeidActivator seidActivator,
                SEID user)
            {
                // Deactivation is refused only when the activator reports the user as inactive and
                // not as active. A user unknown to it passes, and so does one reported both ways.
                if (!IsInactiveUser(orgId, seidActivator, user) ||
                     IsActiveUser(orgId, seidActivator, user))
                    return;

                throw new CmException("USER_ALREADY_DEACTIVATED", user.Data);
            }

            internal static SEID[] GetActiveUsers(
                uint orgId,
                ISeidActivator seidActivator)
            {
                return seidActivator.GetAllActiveUsers(orgId);
            }

            internal static SEID[] GetInactiveUsers(
                uint orgId,
                ISeidActivator seidActivator)
            {
                return seidActivator.GetAllInactiveUsers(orgId);
            }

            static void CheckUsersExceeded(
                uint orgId,
                ISeidActivator seidActivator,
                SEID user,
                int maxUsers)
            {
                // No user count exceeded
                if (GetNumActiveUsers(orgId, seidActivator) < maxUsers)
                    return;

                // No user count exceeded since the user is active (only active users count)
                if (IsActiveUser(orgId, seidActivator, user))
                    return;

                // Example: with maxUsers 5 and 5 active users, this throws for an inactive or
                // unknown user. It does not throw for a user already active, since activating them
                // adds nothing to the count.
                throw new CmException("USERS_EXCEEDED");
            }

            static bool IsUserAlreadyActive(
                uint orgId,
                ISeidActivator seidActivator,
                SEID user)
            {
                // A user counts as already active only when reported active and not also reported
                // inactive.
                if (!IsActiveUser(orgId, seidActivator, user))
                    return false;

                return !IsInactiveUser(orgId, seidActivator, user);
            }

            static Result CanCreateActiveSEID(
                uint orgId,
                ISeidActivator seidActivator,
                SEID seid,
                int maxUsers,
                bool bIsLocalOnlyEditionServer)
            {
                // The checks run in a fixed order: exemptions first, then existing users, and the
                // count only for a brand-new SEID.
                if (seid.IsGroup || seid.Equals(SEIDConsts.EVERYBODY_SEID))
                    return Result.CanCreate;

                if (bIsLocalOnlyEditionServer)
                    return Result.CanCreate;

                if (IsActiveUser(orgId, seidActivator, seid))
                    return Result.CanCreate;

                // A creation call never turns an existing inactive user active. With DontForce the
                // user stays inactive, and with Force the call throws.
                if (IsInactiveUser(orgId, seidActivator, seid))
                    return Result.CannotCreate;

                int numActiveUsers = GetNumActiveUsers(orgId, seidActivator);
                // Example: with maxUsers 10 and 10 active users, the creation is refused and the
                // counts are logged. With 9 active users it is allowed, and the new user becomes
                // the tenth.
                if (numActiveUsers >= maxUsers) {
                    mLog.ErrorFormat(
                        "User creation check. A new ACTIVE user can't be created, limit would be exceeded. Current {0}. Maximum {1}. User to be created {2}.",
                        numActiveUsers, maxUsers, seid.Data);
                    return Result.CannotCreate;
                }

                return Result.CanCreate;
            }

            static bool IsActiveUser(
                uint orgId,
                ISeidActivator seidActivator,
                SEID seid)
            {
                return seidActivator.IsActiveUser(orgId, seid);
            }

            static bool IsInactiveUser(
                uint orgId,
                ISeidActivator seidActivator,
                SEID seid)
            {
                return seidActivator.IsInactiveUser(orgId, seid);
            }

            static int GetNumActiveUsers(
                uint orgId,
                ISeidActivator seidActivator)
            {
                return seidActivator.GetNumActiveUsers(orgId);
            }

            enum Result { CanCreate, CannotCreate }
        }

        static class Floating
        {
            internal static void CanCreateSeid(
                FloatingLicenseControl control,
                SEID seid,
                SeidStatus requested,
                Active active,
                out SeidStatus actual)
            {
                // In floating mode the reported status is always Inactive, even when a spot is
                // reserved below.
                actual = SeidStatus.Inactive;

                if (requested == SeidStatus.Inactive)
                    return;

                if (active == Active.DontForce)
                    return;

                // A spot is reserved only for an Active request with Force. DontForce and Inactive
                // requests reserve nothing.
                control.ReserveSpot(seid);
            }

            internal static void CheckCanActivateSeid(SEID user)
            {
                // Manual activation is always rejected in floating mode, whatever the user's
                // state, and deactivation below is rejected the same way.
                throw new CmException("USER_ALREADY_ACTIVATED", user.Data);
            }

            internal static void CheckCanDeactivateSeid(SEID user)
            {
                throw new CmException("USER_ALREADY_DEACTIVATED", user.Data);
            }

            internal static SEID[] GetActiveUsers(FloatingLicenseControl control)
            {
                // Active users are the SEIDs that currently hold a reserved spot. This mode has no
                // inactive list.
                return control.GetReservedSeids().ToArray();
            }

            internal static SEID[] GetInactiveUsers()
            {
                return new SEID[] { };
            }
        }

        /// <summary>
        /// Null selects fixed-license mode. The field is set only through the two Init methods.
        /// </summary>
        static FloatingLicenseControl mControl = null;
        /// <summary>
        /// The field is volatile so that a flag set on one thread is seen by checks running on
        /// others.
        /// </summary>
        static volatile bool mIsLocalOnlyEditionServer = false;

        private static ILog mLog = LogManager.GetLogger("Security");
    }
}
