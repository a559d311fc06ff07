/*
 * Authenticates users against Active Directory and answers user, group and SID lookups for the
 * server, falling back to a wrapped additional provider whenever the directory has no answer.
 * Lookups query WinServerGroupInfo, WinSEIDInfo or NetWorkAPI first and pass their results,
 * together with the additional provider's, to AdditionalProviderWrapper.MergeArrays. When the
 * server configuration says to exclude groups from the main working mode, group queries use only
 * the additional provider. Logins resolve a SID by one of two routes. In the first, the password
 * must equal the user's SID string. In the second, the user's own credentials bind to the domain
 * controller over LDAP. The resolved SID is then wrapped in an AuthTokenV4 or Plastic token.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.Text;

using SecurityManager.Tokens;

using Codice.CM.Common;
using Codice.CM.Common.Serialization;
using Codice.CM.SEIDInfo;
using Codice.CM.Server.GroupInfo;
using Codice.LogWrapper;
using Codice.Utils;

namespace Codice.CM.Server.AdProvider
{
    internal class ADSEIDProvider : ISEIDProvider
    {
        /// <summary>
        /// Group info and SID lookup objects are built here rather than injected. The additional
        /// provider is wrapped together with this instance.
        /// </summary>
        internal ADSEIDProvider(
            AuthTokenV4 authTokenV4,
            JwtTokenValidator jwtTokenValidator,
            CreatePlasticToken createPlasticToken,
            LdapTokensV1 ldapTokensV1,
            IGetTokenVersionSupportedByClient tokenVersionSupportedByClient,
            ISEIDProvider additionalProvider)
        {
            mAuthTokenV4 = authTokenV4;
            mJwtTokenValidator = jwtTokenValidator;
            mCreatePlasticToken = createPlasticToken;
            mLdapTokensV1 = ldapTokensV1;
            mTokenVersionSupportedByClient = tokenVersionSupportedByClient;

            mGroupInfoObject = new WinServerGroupInfo();
            mSeidInfo = new WinSEIDInfo();

            mAdditionalProvider = new AdditionalProviderWrapper(this, additionalProvider);
        }

        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetUsers(pattern, SEIDWorkingMode.ADWorkingMode),
                mAdditionalProvider.GetUsers(pattern));
        }

        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            var additionalResult = mAdditionalProvider.GetGroups(pattern);

            var serverConf = ServerConf.Get();

            // With groups excluded from the main mode, directory groups are never queried, and
            // only the additional provider's groups are returned.
            if (serverConf.HasToExcludeGroupsFromMainWorkingMode())
                return additionalResult;

            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetGroups(pattern, SEIDWorkingMode.ADWorkingMode),
                additionalResult);
        }

        SecurityMember[] ISEIDProvider.GetGroupMembers(string name)
        {
            var serverConf = ServerConf.Get();

            var additionalResult = mAdditionalProvider.GetGroupMembers(name);

            if (serverConf.HasToExcludeGroupsFromMainWorkingMode())
                return additionalResult;

            return AdditionalProviderWrapper.MergeArrays(mGroupInfoObject.GetGroupMembers(name, SEIDWorkingMode.ADWorkingMode), additionalResult);
        }

        bool ISEIDProvider.IsKnownSeid(SEID seid)
        {
            return mGroupInfoObject.IsKnownSeid(seid, SEIDWorkingMode.ADWorkingMode) ||
                mAdditionalProvider.IsKnownSeid(seid);
        }

        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            ServerConf serverConf = ServerConf.Get();

            var additionalResult = mAdditionalProvider.GetSecurityMembers(pattern);

            // Groups are excluded here, so only directory users are merged with the additional
            // results, which leaves out directory groups.
            if (serverConf.HasToExcludeGroupsFromMainWorkingMode())
            {
                return AdditionalProviderWrapper.MergeArrays(
                    mGroupInfoObject.GetUsers(pattern, SEIDWorkingMode.ADWorkingMode),
                    additionalResult);
            }

            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetSecurityMembers(pattern, SEIDWorkingMode.ADWorkingMode),
                additionalResult);
        }

        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            var serverConf = ServerConf.Get();

            var additionalResult = mAdditionalProvider.GetSEIDGroups(seid);

            if (serverConf.HasToExcludeGroupsFromMainWorkingMode())
                return additionalResult;

            return AdditionalProviderWrapper.MergeArrays(
                mGroupInfoObject.GetSEIDGroups(seid, SEIDWorkingMode.ADWorkingMode),
                additionalResult);
        }

        void ISEIDProvider.ConfigureProvider(string parameters)
        {
            mAdditionalProvider.ConfigureProvider(parameters);
        }

        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            var serverConf = ServerConf.Get();

            // Both conditions are evaluated, and only group names skip the directory lookup when
            // exclusion is on. User names still go to the directory.
            if (serverConf.HasToExcludeGroupsFromMainWorkingMode() & bIsGroup)
                return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);

            string seid = mSeidInfo.GetUserIDFromName(name);

            // An empty or null result from the directory falls back to the additional provider. A
            // found SID keeps the caller's group flag.
            if (!string.IsNullOrEmpty(seid))
                return new SEID(seid, bIsGroup);

            return mAdditionalProvider.GetSEIDFromName(name, bIsGroup);
        }

        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            var serverConf = ServerConf.Get();

            if (seid.IsGroup && serverConf.HasToExcludeGroupsFromMainWorkingMode())
                return mAdditionalProvider.GetNameFromSEID(seid);

            // A null name from the domain controller lookup hands the SEID on to the additional
            // provider.
            return NetWorkAPI.GetNameFromSID(seid.Data, NetWorkAPI.Get().DomainController) ??
                    mAdditionalProvider.GetNameFromSEID(seid);
        }

        SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
        {
            return mGroupInfoObject.GetSecurityMemberFromName(name, SEIDWorkingMode.ADWorkingMode) ??
                    mAdditionalProvider.GetSecurityMemberFromName(name);
        }

        bool ISEIDProvider.TryAuthenticateFromToken(string token, out SEID seid)
        {
            // Token authentication needs both a JWT validator and a token creator. Without either,
            // no token is accepted.
            if (mJwtTokenValidator == null || mCreatePlasticToken == null)
            {
                seid = null;
                return false;
            }

            TokenValidationResult result = AuthenticateFromToken.FromJwtToken(
                0, "", token, mJwtTokenValidator, mCreatePlasticToken, null, null, null, out seid);
            return result == TokenValidationResult.Ok;
        }

        TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            // With no validator, or a SEID that carries no password, there is nothing to check, so
            // the credentials count as valid.
            if (mJwtTokenValidator == null || string.IsNullOrEmpty(seid?.Password))
                return TokenValidationResult.Ok;

            return ValidateTokenCredentials.FromSeid(
                seid, mJwtTokenValidator, mAuthTokenV4, mLdapTokensV1, null);
        }

        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(string user, string password, out SEID seid)
        {
            if (string.IsNullOrEmpty(password))
            {
                seid = null;
                return false;
            }

            TokenValidationResult result = AuthenticateFromToken.FromUserAndToken(
                0, "", user, password, mJwtTokenValidator, mAuthTokenV4, mCreatePlasticToken, null, null, null, out seid);

            // Ok means the password was a recognised token. Any other result except UnknownFormat
            // is a recognised but rejected token and ends the attempt.
            if ((result == TokenValidationResult.Ok))
                return true;

            if (result != TokenValidationResult.UnknownFormat)
            {
                seid = null;
                return false;
            }

            // UnknownFormat is taken to mean the password is an encrypted password rather than a
            // token. It is decrypted and resolved by the SID match first and the LDAP bind second.
            // On success, a fresh Plastic token with default expiration is issued.
            try
            {
                password = CryptoServices.GetDecryptedPassword(password);

                 seid = GetSeidInAdMode(user, password) ?? GetSeidInLdapMode(user, password);

                if (seid == null)
                    return false;

                seid = mCreatePlasticToken.CreateWithDefaultExpiration(seid.Data, null,  null, DateTimeOffset.UtcNow, false, false);

                return true;
            }
            catch (Exception ex)
            {
                // Failures such as a bad LDAP bind or an unknown user are logged at info level and
                // reported as a plain false.
                mLog.InfoFormat("Wrong unknown user validation. Error: {0}", ex.Message);
                seid = null;
                return false;
            }
        }

        SEID ISEIDProvider.GetSEID(string user, string password, short clientBuildNumber)
        {
            // A token password that can yield a version 3 renew token is exchanged for it. The
            // user value is then treated as a SID and resolved to its account name before lookup.
            if (mAuthTokenV4.IsToken(password) &&
                mAuthTokenV4.TryGetVersion3RenewToken(password, out string renewToken))
            {
                user = ((ISEIDProvider)this).GetNameFromSEID(new SEID(user, false));
                password = renewToken;
            }

            SEID seid = InternalGetSEID(user, password);

            DateTimeOffset now = DateTimeOffset.UtcNow;
            SupportedTokenVersion version = mTokenVersionSupportedByClient.Get(clientBuildNumber);

            // Clients limited to V1 tokens get one that expires eight calendar years from now. The
            // span is computed from AddYears, so leap days count. Other clients get the default
            // AuthTokenV4 token.
            return version == SupportedTokenVersion.V1 ?
                mAuthTokenV4.CreateWithExpiration(seid.Data, password, null, now, (now.AddYears(8) - now)) :
                mAuthTokenV4.Create(seid.Data, password, null, now);
        }

        SEID ISEIDProvider.GetSEIDForInternalCall(string name, TimeSpan expiration)
        {
            return mCreatePlasticToken.CreateWithCustomExpiration(name, null, null, DateTimeOffset.UtcNow, expiration, false, false);
        }

        void ISEIDProvider.Refresh()
        {
            mAdditionalProvider.Refresh();
        }

        void ISEIDProvider.Stop() { }

        /// <summary>
        /// Resolves the user's SID or throws. Every failure, including the unknown-user exception
        /// raised inside the try, surfaces to the caller as CmException INVALID_CREDENTIALS.
        /// </summary>
        SEID InternalGetSEID(string user, string password)
        {
            SEID seid = null;

            try
            {
                // This marker password skips credential checks and only maps the user name to its
                // SID through the domain controller.
                if (password == PlasticPipe.PlasticProtocol.Server.Stubs.SecurityHandlerStub.
                        PasswordUsedByGetSeidWithSecureActiveDirectoryToResolveSID)
                {
                    string sid = NetWorkAPI.GetSIDFromName(user, NetWorkAPI.Get().DomainController);
                    return new SEID(sid, false);
                }

                string clearUserPassword = CryptoServices.GetClearPassword(password);

                seid = GetSeidInAdMode(user, clearUserPassword);

                if (seid != null)
                    return seid;

                seid = GetSeidInLdapMode(user, clearUserPassword);

                if (seid != null)
                    return seid;

                throw new CmUserUnknownException(user);
            }
            catch (Exception ex)
            {
                mLog.ErrorFormat("Error trying to authenticate user {0}", ex.Message);
                throw new CmException("INVALID_CREDENTIALS", ex.Message);
            }
        }

        /// <summary>
        /// Succeeds only when the supplied password is exactly the user's SID string as returned by
        /// the domain controller. Otherwise it returns null so that the LDAP route can be tried.
        /// </summary>
        SEID GetSeidInAdMode(string user, string password)
        {
            var sid = NetWorkAPI.GetSIDFromName(user, NetWorkAPI.Get().DomainController);

            if (!string.IsNullOrEmpty(sid)
                && sid.Equals(password))
                return new SEID(sid, false);

            return null;
        }

        /// <summary>
        /// Binds to the domain controller with the user's own name and password, so a wrong
        /// password fails during the search. It then reads the account's objectSid bytes and
        /// converts them to the string SID form.
        /// </summary>
        SEID GetSeidInLdapMode(string user, string password)
        {
            DirectoryEntry root = new DirectoryEntry(
                GetDomainController(), user, password);
            try
            {
                DirectorySearcher searcher = new DirectorySearcher(root);
                // The user name is escaped before being placed in the filter, so characters such
                // as * or ( cannot change the query.
                searcher.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(user) + ")";

                SearchResult result = searcher.FindOne();
                if (result == null)
                    throw new CmUserUnknownException(user);

                DirectoryEntry theUser = result.GetDirectoryEntry();
                PropertyCollection theUserProps = theUser.Properties;
                string strSID = new SecurityIdentifier(
                    (byte[])theUserProps["objectSid"].Value, 0).ToString();

                mLog.DebugFormat("Resolving user {0} to sid {1}", user, strSID);

                return new SEID(strSID, false);
            }
            finally
            {
                // The root entry is closed in every case, whether the search returns, throws for
                // an unknown user, or fails to bind.
                root.Close();
            }
        }

        /// <summary>
        /// Escapes LDAP filter metacharacters as backslash plus two hex digits. For example, "a*b"
        /// becomes "a\2ab". Null or empty input is returned unchanged.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            StringBuilder result = new StringBuilder();

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': result.Append(@"\5c"); break;
                    case '*': result.Append(@"\2a"); break;
                    case '(': result.Append(@"\28"); break;
                    case ')': result.Append(@"\29"); break;
                    case '\0': result.Append(@"\00"); break;
                    default: result.Append(c); break;
                }
            }

            return result.ToString();
        }

        static string GetDomainController()
        {
            string domainController = NetWorkAPI.Get().DomainController;

            if (string.IsNullOrEmpty(domainController))
            {
                mLog.Error("Can't locate domain controller");
                throw new CmException("DOMAIN_NOT_AVAILABLE");
            }

            if (domainController.StartsWith(@"\\"))
                domainController = domainController.Substring(2);

            return string.Format(@"LDAP://{0}", domainController);
        }

        static readonly ILog mLog = LogManager.GetLogger("ADProvider");

        readonly AuthTokenV4 mAuthTokenV4;
        readonly JwtTokenValidator mJwtTokenValidator;
        readonly CreatePlasticToken mCreatePlasticToken;
        readonly LdapTokensV1 mLdapTokensV1;
        readonly IGetTokenVersionSupportedByClient mTokenVersionSupportedByClient;
        readonly WinServerGroupInfo mGroupInfoObject;
        readonly ISEIDProvider mAdditionalProvider;
        readonly ISEIDInfo mSeidInfo;
    }
}
