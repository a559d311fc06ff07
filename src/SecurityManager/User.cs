/*
 * Acts as the server's user directory, mostly by forwarding calls to a UserInfoLoader it creates
 * in the constructor. Initialize must run before use. It reads the SEID working mode and sets up
 * the loader's provider, using double-checked locking on a volatile flag so concurrent callers
 * initialize only once. Name lookups settle the built-in everybody and owner SEIDs locally before
 * asking the loader. Administrator checks fetch the repository server owner for the organization
 * and pass it to the loader.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Data;
using PlasticPipe.Server;

using SecurityManager.Tokens;
using static SecurityManager.Tokens.PersonalAccessToken;
using SecurityManager.Users;

namespace SecurityManager
{
    public class User : Codice.CM.Server.INameFromSeid
    {
        public UserInfoLoader UserInfoLoader { get { return mUserInfoLoader; } }
        internal bool IsInitialized { get { return mbIsInitialized; } }

        internal User(
            string organization,
            UserInfoLoader.InactiveSeidChecker checkInactive,
            bool bIsLocalOnlyEditionServer)
        {
            mUserInfoLoader = new UserInfoLoader(
                organization, checkInactive, bIsLocalOnlyEditionServer);
        }

        internal void Initialize(
            ServerConf serverConf,
            AuthTokenV4 authTokenV4,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            LdapTokensV1 ldapTokensV1,
            IActiveAlertChannel activeAlertChannel)
        {
            // Unlocked fast path; the flag is volatile, so a value set by another thread is seen
            // here.
            if (mbIsInitialized)
                return;

            lock (mInitializeLock)
            {
                // Checked again under the lock, because another thread may have finished
                // initializing while this one waited.
                if (mbIsInitialized)
                    return;

                mWorkingMode = serverConf.GetSEIDWorkingMode();

                mUserInfoLoader.InitializeProvider(
                    serverConf,
                    authTokenV4,
                    createPlasticToken,
                    jwtTokenValidator,
                    ldapTokensV1,
                    activeAlertChannel);

                // Set last, so the fast path skips work only once the working mode and the
                // provider are both in place.
                mbIsInitialized = true;
            }
        }

        internal void Stop()
        {
            mUserInfoLoader.Stop();
        }

        public SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            // Both the full everybody SEID name and its short name map to the everybody SEID. The
            // name must be non-null, because Equals is called on it.
            if (name.Equals(SEIDConsts.EVERYBODY_SEID.Data) ||
                name.Equals(SEIDConsts.EVERYBODY_SEID_SHORT_NAME))
                return SEIDConsts.EVERYBODY_SEID;

            if (name.Equals(SEIDConsts.OWNER_SEID_NAME))
                return SEIDConsts.OWNER_SEID;

            return mUserInfoLoader.GetSEIDFromName(name, bIsGroup);
        }

        public string GetNameFromSeid(SEID seid)
        {
            if (seid == null)
                return string.Empty;

            // Everybody maps back to its short name, so passing the result to GetSEIDFromName
            // returns the everybody SEID again.
            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return SEIDConsts.EVERYBODY_SEID_SHORT_NAME;

            if (seid.Equals(SEIDConsts.OWNER_SEID))
                return SEIDConsts.OWNER_SEID_NAME;

            return mUserInfoLoader.GetNameFromSEID(seid);
        }

        internal bool CheckConnection(SEID seid, PlasticMethodCall methodCall)
        {
            // A null SEID fails without calling the loader. Any other SEID returns true once the
            // loader's check returns without throwing.
            if (seid == null)
                return false;

            mUserInfoLoader.CheckUserCanLogin(seid, methodCall);
            return true;
        }

        internal SEIDWorkingMode GetWorkingMode()
        {
            return mWorkingMode;
        }

        internal void CheckUserCanLogin(SEID seid, PlasticMethodCall methodCall)
        {
            mUserInfoLoader.CheckUserCanLogin(seid, methodCall);
        }

        internal bool TryAuthenticateFromToken(string token, out SEID seid)
        {
            return mUserInfoLoader.TryAuthenticateFromToken(token, out seid);
        }

        internal bool TryAuthenticateFromUserAndPassword(
            string user,
            string password,
            out SEID seid)
        {
            return mUserInfoLoader.TryAuthenticateFromUserAndPassword(
                user, password, out seid);
        }

        internal TokenValidationResult ValidateCredentials(
            uint orgId,
            SEID seid,
            bool bAllowInactiveAdministrator)
        {
            // Without the flag this is plain validation. With it, the organization's repository
            // server owner is passed along, so the loader can handle that administrator even when
            // inactive.
            if (!bAllowInactiveAdministrator)
                return mUserInfoLoader.ValidateCredentials(seid);

            return mUserInfoLoader.ValidateCredentialsAllowingInactiveAdministrator(
                seid, GetAdministrator(orgId));
        }

        internal IList<SEID> GetSeidGroups(SEID seid)
        {
            return mUserInfoLoader.GetSEIDGroups(seid);
        }

        public SecurityMember[] GetSecurityMembers(
            string pattern, SEID user)
        {
            return mUserInfoLoader.GetSecurityMembers(pattern, user);
        }

        public SecurityMember[] GetUsers(string pattern, SEID user)
        {
            return mUserInfoLoader.GetUsers(pattern, user);
        }

        internal SecurityMember[] GetGroups(string pattern)
        {
            return mUserInfoLoader.GetGroups(pattern);
        }

        internal SecurityMember[] GetGroupMembers(
            string name, bool solveGroupMembersRecursively)
        {
            return mUserInfoLoader.GetGroupSecurityMembers(
                name, solveGroupMembersRecursively);
        }

        internal SecurityMember GetSecurityMemberFromName(string name, SEID user)
        {
            return mUserInfoLoader.GetSecurityMemberFromName(name, user);
        }

        public SEID GetSeid(string user, string password, short clientBuildNumber)
        {
            return mUserInfoLoader.GetSEID(user, password, clientBuildNumber);
        }

        public void ReloadGroupInfo()
        {
            // Reloads with CancellationToken.None, so the refresh cannot be cancelled from here.
            mUserInfoLoader.Refresh(CancellationToken.None);
        }

        public void ReloadUserFromProvider(SEID seid)
        {
            mUserInfoLoader.ReloadUserFromProvider(seid);
        }

        internal void CheckIsKnownSeid(SEID seid)
        {
            if (mUserInfoLoader.IsKnownSEID(seid))
                return;

            // Chooses the name for the error message: the resolved name if lookup succeeds,
            // otherwise the raw SEID data.
            string seidName = string.Empty;
            try
            {
                seidName = GetNameFromSeid(seid);
            }
            catch
            {
                /* Keep the seid data */
                seidName = seid.Data;
            }

            throw new CmException("SECURITY_USER_GROUP_UNKNOWN", seidName);
        }

        internal bool IsAdministrator(uint orgId, SEID seid)
        {
            SEID administrator = GetAdministrator(orgId);

            return mUserInfoLoader.IsAdministrator(seid, administrator);
        }

        internal bool IsOwner(SEID objOwner, SEID owner)
        {
            return mUserInfoLoader.IsOwner(objOwner, owner);
        }

        internal bool IsUserContainedOn(SEID user, SEID seid)
        {
            return mUserInfoLoader.IsUserContainedOn(user, seid);
        }

        /// <summary>
        /// The administrator is the repository server owner for the organization, queried again on
        /// every call.
        /// </summary>
        SEID GetAdministrator(uint orgId)
        {
            return DataQueryFactory.GetOwnerQuery().GetRepositoryServerOwner(orgId);
        }

        /// <summary>
        /// Holds its default value until Initialize runs; GetWorkingMode returns it.
        /// </summary>
        SEIDWorkingMode mWorkingMode;
        readonly UserInfoLoader mUserInfoLoader;
        readonly object mInitializeLock = new object();
        /// <summary>
        /// Volatile because Initialize reads it outside the lock.
        /// </summary>
        volatile bool mbIsInitialized;
    }
}
