/*
 * Resolves user and group identities through a directory connector and issues authentication
 * tokens for them. It merges results with, or falls back to, a second provider that is always
 * wrapped in AdditionalProviderWrapper. When the exclude-groups setting is on, group queries go to
 * that second provider alone. Login tries the shared token validators first, and only an
 * UnknownFormat result leads to a directory credential check that mints a new token.
 * mActiveDirectoryConnector stays null until ConfigureProvider runs, so ConfigureProvider has to
 * be called before any directory-backed member.
 */
using System;
using Codice.CM.Common;
using Codice.LogWrapper;
using SecurityManager.Tokens;
using static SecurityManager.Tokens.PersonalAccessToken;
using Codice.Utils;

namespace Codice.CM.Server.LdapProvider
{
    internal class LdapSEIDProvider : ISEIDProvider
    {
        /// <summary>
        /// Stamped into each token minted after a directory login, and compared against the renewal
        /// provider name in RenewToken.
        /// </summary>
        public const string PROVIDER_NAME = "LDAP";

        void ISEIDProvider.Stop()
        {
            mActiveDirectoryConnector.Stop();
        }

        internal LdapSEIDProvider(
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            AuthTokenV4 authTokenV4,
            LdapTokensV1 ldapTokensV1,
            IRenew renewPersonalAccessToken,
            IGetTokenVersionSupportedByClient getTokenVersionSupportedByClient,
            ISEIDProvider additionalProvider = null)
        {
            mCreatePlasticToken = createPlasticToken;
            mJwtTokenValidator = jwtTokenValidator;
            mAuthTokenV4 = authTokenV4;
            mLdapTokensV1 = ldapTokensV1;
            mRenewPersonalAccessToken = renewPersonalAccessToken;
            mGetTokenVersionSupportedByClient = getTokenVersionSupportedByClient;
            // The wrapper is built even when additionalProvider is null, and it receives this
            // provider, so no method below tests mAdditionalProvider for null.
            mAdditionalProvider = new AdditionalProviderWrapper(this, additionalProvider);
        }

        public void ConfigureProvider(string config)
        {
            mActiveDirectoryConnector = new ActiveDirectoryConnector(config);
            // The same config string reaches both the connector and the additional provider.
            mAdditionalProvider.ConfigureProvider(config);
        }

        public SEID GetSEIDFromName(
            string name,
            bool bIsGroup)
        {
            // With groups excluded from the main mode, a group name is never looked up in the
            // directory.
            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode() && bIsGroup)
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);

            string userId = mActiveDirectoryConnector.GetUserIdFromName(name);
            // A name the directory does not know, reported as a null or empty id, is handed to the
            // additional provider.
            if (string.IsNullOrEmpty(userId))
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);

            return new SEID(userId, bIsGroup);
        }

        public string GetNameFromSEID(SEID seid)
        {
            if (seid.IsGroup && ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return mAdditionalProvider.GetNameFromSEID(seid);

            // A null name from the directory means the id is not there, so the additional provider
            // is asked instead.
            return mActiveDirectoryConnector.GetNameFromUserId(seid.Data)
                ?? mAdditionalProvider.GetNameFromSEID(seid);
        }

        public SecurityMember[] GetUsers(string pattern)
        {
            // Users always come from both sources regardless of the group setting, with directory
            // results passed first.
            return AdditionalProviderWrapper.MergeArrays(
                mActiveDirectoryConnector.GetUsers(pattern),
                mAdditionalProvider.GetUsers(pattern));
        }

        public SecurityMember[] GetGroups(string pattern)
        {
            // The additional provider is queried up front because its groups are needed in both
            // branches.
            SecurityMember[] alternateProviderGroups = mAdditionalProvider.GetGroups(pattern);
            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return alternateProviderGroups;

            return AdditionalProviderWrapper.MergeArrays(
                mActiveDirectoryConnector.GetGroups(pattern),
                alternateProviderGroups);
        }

        public SecurityMember[] GetGroupMembers(string name)
        {
            SecurityMember[] alternateProviderMembers = mAdditionalProvider.GetGroupMembers(name);
            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return alternateProviderMembers;

            return AdditionalProviderWrapper.MergeArrays(
                mActiveDirectoryConnector.GetGroupMembers(name),
                alternateProviderMembers);
        }

        public bool IsKnownSeid(SEID seid)
        {
            return mActiveDirectoryConnector.IsKnownSeid(seid)
                || mAdditionalProvider.IsKnownSeid(seid);
        }

        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            SecurityMember[] alternateProviderMembers =
                mAdditionalProvider.GetSecurityMembers(pattern);

            // In exclude-groups mode the directory contributes only users, so a mixed search still
            // lists directory users but only additional-provider groups.
            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
            {
                return AdditionalProviderWrapper.MergeArrays(
                    mActiveDirectoryConnector.GetUsers(pattern),
                    alternateProviderMembers);
            }

            return AdditionalProviderWrapper.MergeArrays(
                mActiveDirectoryConnector.GetSecurityMembers(pattern),
                alternateProviderMembers);
        }

        public SEID[] GetSEIDGroups(SEID seid)
        {
            SEID[] alternateProviderGroups = mAdditionalProvider.GetSEIDGroups(seid);
            if (ServerConf.Get().HasToExcludeGroupsFromMainWorkingMode())
                return alternateProviderGroups;

            // Only the directory lookup is guarded; the additional-provider call above can still
            // throw out of this method.
            try
            {
                SEID[] adGroups = mActiveDirectoryConnector.GetSEIDGroups(seid);
                return AdditionalProviderWrapper.MergeArrays(adGroups, alternateProviderGroups);
            }
            catch
            {
                // Do not throw, AD users might not be in any groups but alternate groups.
                if (ServerConf.Get().IsUsingMixedUPGroupsAuthentication())
                    return alternateProviderGroups;

                // Outside mixed user/password group mode the directory failure propagates with its
                // original stack.
                throw;
            }
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            return mActiveDirectoryConnector.GetSecurityMemberFromName(name)
                ?? mAdditionalProvider.GetSecurityMemberFromName(name);
        }

        public SEID GetSEID(
            string user,
            string password,
            short clientBuildNumber)
        {
            // The renewal lambda captures clientBuildNumber so that renewed tokens match what the
            // calling client supports; user-id resolution and validation are routed back through
            // this provider's directory lookups.
            var getSeidResult = GetSeidFromToken.TryGet(
                0u,
                user,
                password,
                mJwtTokenValidator,
                mAuthTokenV4,
                mCreatePlasticToken,
                ResolveUserIdFromCallingUser,
                null,
                ValidateUserId,
                mRenewPersonalAccessToken,
                (userId, renewal, renewalProvider) =>
                    RenewToken(userId, renewal, renewalProvider, clientBuildNumber),
                null,
                out SEID seid);

            if (getSeidResult == TokenValidationResult.Ok)
                return seid;

            // Any recognised token that fails validation is rejected outright. Only an
            // unrecognised format falls through to a directory login.
            if (getSeidResult != TokenValidationResult.UnknownFormat)
                throw new CmInvalidCredentialsException();

            // Here the password is passed unchanged as the encrypted-password argument. The
            // TryAuthenticateFromUserAndPassword path runs it through GetEncryptedPassword first.
            return GetSeidFromNameAndEncryptedPassword(
                user,
                password,
                clientBuildNumber,
                mActiveDirectoryConnector,
                mCreatePlasticToken,
                mGetTokenVersionSupportedByClient);
        }

        public SEID GetSEIDForInternalCall(string name, TimeSpan expiration)
        {
            // Mints a token for the name with no password or provider stamp, valid for the given
            // expiration starting now.
            return mCreatePlasticToken.CreateWithCustomExpiration(
                name,
                null,
                null,
                DateTimeOffset.UtcNow,
                expiration,
                false,
                false);
        }

        public void Refresh()
        {
            mActiveDirectoryConnector.Refresh();
            mAdditionalProvider.Refresh();
        }

        bool ISEIDProvider.TryAuthenticateFromToken(
            string token,
            out SEID seid)
        {
            // Without a validator or token factory, a token cannot be checked or reissued, so it
            // is refused rather than throwing.
            if (mJwtTokenValidator == null || mCreatePlasticToken == null)
            {
                seid = null;
                return false;
            }

            return AuthenticateFromToken.FromJwtToken(
                0u,
                string.Empty,
                token,
                mJwtTokenValidator,
                mCreatePlasticToken,
                mRenewPersonalAccessToken,
                null,
                null,
                out seid) == TokenValidationResult.Ok;
        }

        TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            return ValidateTokenCredentials.FromSeid(
                seid,
                mJwtTokenValidator,
                mAuthTokenV4,
                mLdapTokensV1,
                null);
        }

        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(
            string user,
            string password,
            out SEID seid)
        {
            // An empty password is refused before any token parsing or directory call.
            if (string.IsNullOrEmpty(password))
            {
                seid = null;
                return false;
            }
            var validatedToken = AuthenticateFromToken.FromUserAndToken(
                0u,
                string.Empty,
                user,
                password,
                mJwtTokenValidator,
                mAuthTokenV4,
                mCreatePlasticToken,
                mRenewPersonalAccessToken,
                null,
                null,
                out seid);

            if (validatedToken == TokenValidationResult.Ok)
                return true;

            // Clears whatever the token helper wrote to seid, so a rejected token never leaks a
            // partial identity.
            if (validatedToken != TokenValidationResult.UnknownFormat)
            {
                seid = null;
                return false;
            }

            // This might be an expired token or an LDAP request, try it.
            try
            {
                string encryptedPassword = GetEncryptedPassword(password);

                // A fixed build number of 4272 stands in for the client build, so the token
                // version comes from getTokenVersionSupportedByClient for that value.
                seid = GetSeidFromNameAndEncryptedPassword(
                    user,
                    encryptedPassword,
                    4272,
                    mActiveDirectoryConnector,
                    mCreatePlasticToken,
                    mGetTokenVersionSupportedByClient);
                return true;
            }
            catch (Exception ex)
            {
                ILog log = LogManager.GetLogger("LdapProvider");
                log.InfoFormat(
                    "Wrong unknown user validation. Error: {0}",
                    ex.Message);

                seid = null;
                return false;
            }
        }

        static string GetEncryptedPassword(string password)
        {
            // Input already prefixed with the marker is treated as encrypted and only stripped, so
            // "|SoC|abc" yields "abc"; anything else is encrypted with CryptoServices.
            if (password.StartsWith("|SoC|")
                && password.Length >= "|SoC|".Length)
            {
                return password.Substring("|SoC|".Length);
            }

            return CryptoServices.GetCipherPassword(password);
        }

        static SEID GetSeidFromNameAndEncryptedPassword(
            string userName,
            string encryptedPassword,
            short clientBuildNumber,
            ActiveDirectoryConnector activeDirectoryConnector,
            CreatePlasticToken createPlasticToken,
            IGetTokenVersionSupportedByClient getTokenVersionSupportedByClient)
        {
            // The directory checks the name and encrypted password together; an empty id means the
            // credentials were rejected.
            string userId = activeDirectoryConnector.GetUserIdFromNameUsingCredentials(
                userName,
                encryptedPassword);

            if (string.IsNullOrEmpty(userId))
                throw new CmInvalidCredentialsException();

            DateTimeOffset now = DateTimeOffset.UtcNow;

            SupportedTokenVersion clientSupportedToken =
                getTokenVersionSupportedByClient.Get(clientBuildNumber);

            // Clients limited to V1 tokens get a custom lifetime of now.AddYears(8) - now, which
            // is eight calendar years as a TimeSpan (2922 days when two leap days fall inside it).
            if (clientSupportedToken == SupportedTokenVersion.V1)
            {
                return createPlasticToken.CreateWithCustomExpiration(
                    userId, encryptedPassword, PROVIDER_NAME, now, now.AddYears(8) - now, false, false);
            }

            // Every other version uses the default expiration; only JwtV4Compatible sets the
            // compatibility flag.
            bool createJwtV4Compatible = clientSupportedToken == SupportedTokenVersion.JwtV4Compatible;

            return createPlasticToken.CreateWithDefaultExpiration(
                userId, encryptedPassword, PROVIDER_NAME, now, createJwtV4Compatible, false);
        }

        static bool IsLdapAccessTokenProvider(string providerName)
        {
            // Case-insensitive, so "ldap" and "Ldap" both count as this provider.
            return string.Equals(
                providerName, PROVIDER_NAME, StringComparison.InvariantCultureIgnoreCase);
        }

        string ResolveUserIdFromCallingUser(string callingUser)
        {
            return mActiveDirectoryConnector.GetUserIdFromName(callingUser);
        }

        bool ValidateUserId(string userId)
        {
            // Always checks a user SEID, never a group. It succeeds if either the directory or the
            // additional provider knows the id.
            return IsKnownSeid(new SEID(userId, false));
        }

        SEID RenewToken(
            string userId,
            string renewal,
            string renewalProvider,
            short clientBuildNumber)
        {
            // An empty renewal provider is accepted. A named one must be this provider, so tokens
            // issued by another provider cannot be renewed here.
            if (!string.IsNullOrEmpty(renewalProvider)
                && !IsLdapAccessTokenProvider(renewalProvider))
            {
                throw new CmInvalidCredentialsException();
            }

            // The renewal value is replayed as the encrypted password for the name found from the
            // id, so renewal re-checks the credentials against the directory.
            string callingUser = mActiveDirectoryConnector.GetNameFromUserId(userId);
            return GetSeidFromNameAndEncryptedPassword(
                callingUser,
                renewal,
                clientBuildNumber,
                mActiveDirectoryConnector,
                mCreatePlasticToken,
                mGetTokenVersionSupportedByClient);
        }

        /// <summary>
        /// Not readonly because ConfigureProvider replaces it; it is null until then.
        /// </summary>
        ActiveDirectoryConnector mActiveDirectoryConnector;
        readonly CreatePlasticToken mCreatePlasticToken;
        readonly JwtTokenValidator mJwtTokenValidator;
        readonly AuthTokenV4 mAuthTokenV4;
        readonly LdapTokensV1 mLdapTokensV1;
        readonly IRenew mRenewPersonalAccessToken;
        readonly IGetTokenVersionSupportedByClient mGetTokenVersionSupportedByClient;
        /// <summary>
        /// Never null, because the constructor always wraps whatever was passed in.
        /// </summary>
        readonly ISEIDProvider mAdditionalProvider;
    }
}
