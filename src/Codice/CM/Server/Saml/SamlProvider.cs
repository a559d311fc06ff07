/*
 * Authenticates users through SAML sign-on and answers user and group lookups from Microsoft
 * Graph. Sign-on is a three-step handshake over a Guid state. First, GetSignInInfo registers the
 * state and builds the sign-on URL. Next, Authenticate stores the created token in that state when
 * the SAML response arrives. Finally, GetSEID, polled with the Guid as the user name, returns the
 * token once and removes the state. Refresh drops states older than an hour. Directory lookups
 * block on the Graph connector, which ConfigureProvider must initialize first, and group lookups
 * stop early when the server excludes groups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;

using Codice.CM.Common;
using SecurityManager.Tokens;

using SecurityManager;
using SecurityManager.Tokens;

using ITfoxtec.Identity.Saml2;
using System.Text.Json.Serialization;

namespace Codice.CM.Server.Saml
{
    public class SamlProvider : ISEIDProvider
    {
        /// <summary>
        /// Tracks one pending sign-on; User stays null until Authenticate succeeds.
        /// </summary>
        class StateInfo
        {
            /// <summary>
            /// Volatile because Authenticate writes it while GetSEID may be polling from another
            /// thread.
            /// </summary>
            internal volatile SEID User;
            /// <summary>
            /// Set when the state is created; CleanUpOutOfDateStates uses it to expire old states.
            /// </summary>
            internal readonly DateTime StartDateUtc = DateTime.UtcNow;
        }

        internal SamlProvider(
            SamlSettings settings,
            ISamlSignOnUrlBuilder samlSignInUrlBuilder,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            IGraphApiConnector graphApiConnector,
            IServerConfWrapper serverConfWrapper,
            HttpClient httpClient)
        {
            mSettings = settings;
            mSamlSignOnUrlBuilder = samlSignInUrlBuilder;
            mCreatePlasticToken = createPlasticToken;
            mJwtTokenValidator = jwtTokenValidator;
            mGraphApiConnector = graphApiConnector;
            mServerConfWrapper = serverConfWrapper;
            mHttpClient = httpClient;
        }

        public bool IsStateValid(Guid id)
        {
            // True from GetSignInInfo until the state is invalidated, consumed by GetSEID or
            // cleaned up, whether or not sign-on has finished.
            return mAuthenticationIds.ContainsKey(id);
        }

        public string Authenticate(Saml2AuthnResponse samlResponse, Guid id)
        {
            // Only states registered by GetSignInInfo are accepted.
            if (!mAuthenticationIds.TryGetValue(id, out var state))
            {
                throw new ArgumentException("State is not valid", "state");
            }

            try
            {
                // Single throws when the response has no object-identifier claim or more than one,
                // and the catch below then drops the state.
                Claim userIdentifier = samlResponse.ClaimsIdentity.Claims
                    .Single(c => string.Equals(
                        c.Type,
                        "http://schemas.microsoft.com/identity/claims/objectidentifier",
                        StringComparison.InvariantCultureIgnoreCase));

                // The token lasts as long as the SAML assertion was valid; for example, valid from
                // 10:00 to 11:00 gives one hour. The session itself ends after
                // AbsoluteSessionValidityInDays.
                TimeSpan tokenDuration =
                    samlResponse.SecurityTokenValidTo.UtcDateTime -
                    samlResponse.SecurityTokenValidFrom.UtcDateTime;

                SEID createdToken = mCreatePlasticToken.CreateForSaml(
                    samlResponse.IdAsString,
                    userIdentifier.Value,
                    DateTime.UtcNow.AddDays(mSettings.AbsoluteSessionValidityInDays),
                    tokenDuration);

                // Publishes the token for the GetSEID call that is polling this state.
                state.User = createdToken;

                return createdToken.Data;
            }
            catch (Exception)
            {
                // Any failure consumes the state, so the client has to start a new sign-on.
                mAuthenticationIds.Remove(id, out _);
                throw;
            }
        }

        internal static SamlProvider Build(
            SamlSettings settings,
            ISamlSignOnUrlBuilder samlSignInUrlBuilder,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            HttpClient httpClient)
        {
            // Wires in the Graph connector and the server-configuration wrapper.
            return new SamlProvider(
                settings,
                samlSignInUrlBuilder,
                createPlasticToken,
                jwtTokenValidator,
                new GraphApiConnector(),
                new ServerConfWrapper(),
                httpClient);
        }

        public void InvalidateState(Guid id)
        {
            mAuthenticationIds.Remove(id, out _);
        }

        public SamlSignOnInfo GetSignInInfo(Guid id, DateTime dateTime)
        {
            // TryAdd keeps an existing state for a reused id, so its start time and any stored
            // token are not reset.
            mAuthenticationIds.TryAdd(id, new StateInfo());

            string signOnUrl = mSamlSignOnUrlBuilder.Build(mSettings, id, dateTime);
            return new SamlSignOnInfo
            {
                SignOnUrl = signOnUrl
            };
        }

        public void ConfigureProvider(string parameters)
        {
            // The parameters string is not used; settings come from the current server
            // configuration rather than from mSettings. Lookups need this call first because it
            // sets the connector's client.
            mGraphApiConnector.InitializeGraphForUserAuth(
                ServerConf.Get().GetServerConfigData().SamlSettings,
                mHttpClient);
        }

        public bool IsKnownSeid(SEID seid)
        {
            // A user or group counts as known when its name resolves. In group-exclusion mode, a
            // group counts as known whenever its Data is non-empty, because GetNameFromSEID then
            // returns Data.
            return !string.IsNullOrEmpty(GetNameFromSEID(seid));
        }

        public SEID[] GetSEIDGroups(SEID seid)
        {
            var groups = Array.Empty<SEID>();

            // No Graph call is made when groups are excluded or there is no SEID.
            if (mServerConfWrapper.HasToExcludeGroupsFromMainWorkingMode() || seid == null)
                return groups;

            // Includes groups reached through nested membership.
            return mGraphApiConnector.GetUserGroupsAsync(seid.Data).GetAwaiter().GetResult();
        }

        public SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            // & binds tighter than ||, so this reads as (exclude and group) or empty name; users
            // are still resolved in exclusion mode.
            if (mServerConfWrapper.HasToExcludeGroupsFromMainWorkingMode() & bIsGroup
               || string.IsNullOrEmpty(name))
            {
                return null;
            }

            string result;
            if (bIsGroup)
            {
                // Takes the first search hit by display name, which is not necessarily an exact
                // match for the name.
                result = mGraphApiConnector.GetGroupIdByNameAsync(name).GetAwaiter().GetResult();
            }
            else 
            {
                result = mGraphApiConnector.GetUserIdByNameAsync(name).GetAwaiter().GetResult();
            }

            if (string.IsNullOrEmpty(result))
                return null;

            return new SEID(result, bIsGroup);
        }

        public string GetNameFromSEID(SEID seid)
        {
            if (seid == null) 
                return null;

            // In exclusion mode the group's stored id is returned as its name, without a Graph
            // call.
            if (seid.IsGroup && mServerConfWrapper.HasToExcludeGroupsFromMainWorkingMode())
                return seid.Data;
                
            if(seid.IsGroup)
            {
                return mGraphApiConnector.GetGroupNameByIdAsync(seid.Data)
                    .GetAwaiter().GetResult();
            }

            return mGraphApiConnector.GetUserNameByIdAsync(seid.Data)
                .GetAwaiter().GetResult();
        }

        public SecurityMember[] GetGroupMembers(string name)
        {
            // An empty group name lists the groups themselves instead of members.
            if(string.IsNullOrEmpty(name))
                return GetGroups(name);

            // Members of the first group that matches the name, including members of nested
            // groups; an empty array when no group matches.
            List<GraphApiUser> users =
                mGraphApiConnector.GetGroupMembersAsync(name).GetAwaiter().GetResult();

            return GraphApiEntryAdapter.ConvertGraphApiUsersToSecurityMember(users);
        }

        public SecurityMember[] GetGroups(string pattern)
        {
            SecurityMember[] groups = Array.Empty<SecurityMember>();
            // Nothing is listed when groups are excluded.
            if (mServerConfWrapper.HasToExcludeGroupsFromMainWorkingMode())
                return groups;

            List<GraphApiEntry> entries = mGraphApiConnector.GetAllGroupsAsync(pattern).
                GetAwaiter().GetResult();

            return GraphApiEntryAdapter.ConvertGraphApiGroupsToSecurityMember(entries);
        }

        public SecurityMember[] GetUsers(string pattern)
        {
            List<GraphApiUser> users;
            // A null or empty pattern lists every user.
            users = mGraphApiConnector.GetAllUsersAsync(pattern).GetAwaiter().GetResult();

            return GraphApiEntryAdapter.ConvertGraphApiUsersToSecurityMember(users);
        }

        public SecurityMember[] GetSecurityMembers(string pattern)
        {
            // Users come first, followed by groups when groups are not excluded.
            var users = GetUsers(pattern);

            if (mServerConfWrapper.HasToExcludeGroupsFromMainWorkingMode())
                return users;

            var groups = GetGroups(pattern);
            return AdditionalProviderWrapper.MergeArrays(users, groups);
        }

        public SecurityMember GetSecurityMemberFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            // A user match wins over a group match. The first search hit by display name is
            // returned, or null when neither search finds anything.
            SecurityMember[] securityMember = GetUsers(name);
            if (securityMember.Length == 0)
                securityMember = GetGroups(name);

            return securityMember.FirstOrDefault();
        }

        public SEID GetSEID(string user, string password, short clientBuildNumber)
        {
            // A non-empty password is first tried as a token.
            if (!string.IsNullOrEmpty(password))
            {
                // Passes this provider's resolve, validate and renew callbacks into the shared
                // token check.
                TokenValidationResult result = GetSeidFromToken.TryGet(
                    0,
                    user,
                    password,
                    mJwtTokenValidator,
                    null,
                    mCreatePlasticToken,
                    ResolveUserIdFromCallingUser,
                    null,
                    ValidateUserId,
                    null,
                    null,
                    RenewFromProviderToken,
                    out SEID seid);

                if (result == TokenValidationResult.Ok)
                    return seid;

                // Only an unrecognized token format falls through to the sign-on state check; any
                // other failure is rejected.
                if (result != TokenValidationResult.UnknownFormat)
                    throw new CmInvalidCredentialsException();
            }

            // Otherwise the user name must be the Guid of a sign-on state created by
            // GetSignInInfo.
            if (!Guid.TryParse(user, out Guid userStateId))
                throw new CmInvalidCredentialsException();

            if (!mAuthenticationIds.TryGetValue(userStateId, out var state))
                throw new CmInvalidCredentialsException();

            SEID seidTokenExpires = state.User;
            // Sign-on has not finished yet; the state is kept, so a later call can still collect
            // the token.
            if (seidTokenExpires == null)
                throw new CmSamlStateAuthenticationPendingException(user);

            // Removing the state means the token can be collected only once.
            mAuthenticationIds.TryRemove(userStateId, out _);

            return seidTokenExpires;
        }

        bool ISEIDProvider.TryAuthenticateFromToken(string token, out SEID seid)
        {
            // Without a validator or a token factory, token sign-in is unavailable and the call
            // fails.
            if (mJwtTokenValidator == null || mCreatePlasticToken == null)
            {
                seid = null;
                return false;
            }

            return AuthenticateFromToken.FromJwtToken(
                0,
                string.Empty,
                token,
                mJwtTokenValidator,
                mCreatePlasticToken,
                null,
                null,
                null,
                out seid) == TokenValidationResult.Ok;
        }

        TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            return ValidateTokenCredentials.FromSeid(
                seid,
                mJwtTokenValidator,
                null,
                null,
                null);
        }

        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(string user, string password, out SEID seid)
        {
            if (mJwtTokenValidator == null || mCreatePlasticToken == null)
            {
                seid = null;
                return false;
            }

            return AuthenticateFromToken.FromUserAndJwtToken(
                0,
                string.Empty,
                user,
                password,
                mJwtTokenValidator,
                mCreatePlasticToken,
                null,
                null,
                null,
                out seid) == TokenValidationResult.Ok;
        }

        SEID ISEIDProvider.GetSEIDForInternalCall(string name, TimeSpan expiration)
        {
            // Creates a token for the name that starts now and lasts for the given expiration.
            return mCreatePlasticToken.CreateWithCustomExpiration(
                name, null, null, DateTimeOffset.UtcNow, expiration, false, false);
        }

        void ISEIDProvider.Stop()
        {
            // Drops all pending sign-ons, so later GetSEID calls for them fail with invalid
            // credentials.
            mAuthenticationIds.Clear();
        }

        void ISEIDProvider.Refresh()
        {
            CleanUpOutOfDateStates(mAuthenticationIds);
        }

        static void CleanUpOutOfDateStates(
            ConcurrentDictionary<Guid, StateInfo> authenticationStates)
        {
            if (authenticationStates.Count == 0)
                return;

            // States older than an hour are removed. At 12:00 the limit is 11:00, so a state
            // started at 10:59 is dropped and one started at 11:00 stays.
            DateTime limitDateUtc = DateTime.UtcNow.AddHours(-1);
            // Entries are collected first and removed afterwards.
            var statesToBeDeleted = new List<KeyValuePair<Guid, StateInfo>>();

            foreach (var state in authenticationStates)
            {
                if (state.Value.StartDateUtc >= limitDateUtc)
                    continue;

                statesToBeDeleted.Add(state);
            }

            foreach (var stateId in statesToBeDeleted)
            {
                // This overload removes the entry only if it still holds the same StateInfo.
                authenticationStates.TryRemove(stateId);
            }
        }

        static string ResolveUserIdFromCallingUser(string callingUser)
        {
            // Saml is case sensitive
            return callingUser;
        }

        bool ValidateUserId(string userId)
        {
            // The user id passes only while Graph still finds that user.
            GraphApiUser user = mGraphApiConnector.GetUserByIdAsync(userId).GetAwaiter().GetResult();
            return user != null;
        }

        /// <summary>
        /// Issues a new token from a provider access token. It first checks that the user still
        /// exists, that the token payload can be trusted and that no password change came after the
        /// token was created.
        /// </summary>
        SEID RenewFromProviderToken(string userId, string providerAccessToken)
        {
            GraphApiUser user = mGraphApiConnector.GetUserByIdAsync(userId).GetAwaiter().GetResult();
            if(user == null)
                throw new CmInvalidCredentialsException();

            TokenValidationResult validationResult =
                ValidateSamlToken.TryValidate(mJwtTokenValidator, providerAccessToken, out SamlToken token);

            // A password change after the token's creation rejects the token; a user with no
            // recorded change passes this check.
            if(!JwtTokenValidator.CanPayloadBeTrusted(validationResult) || token == null
                || (user.LastPasswordChangeDateTime.HasValue && user.LastPasswordChangeDateTime.Value > token.TokenCreationDateUtc))
            {
                throw new CmInvalidCredentialsException();
            }

            // Renewal never goes past the absolute end of the session.
            if(DateTime.UtcNow >= token.SessionExpirationDateUtc)
                throw new CmInvalidCredentialsException();

            // The new token lasts the shorter of the time left in the session and the usual token
            // length. With 30 minutes left and TokenDurationInMinutes at 60 it lasts 30 minutes;
            // with 5 hours left it lasts 60. The session end itself is passed on unchanged.
            TimeSpan renewedExpirationDuration = token.SessionExpirationDateUtc - DateTime.UtcNow;

            return mCreatePlasticToken.CreateForSaml(
                    token.SessionId,
                    userId,
                    token.SessionExpirationDateUtc,
                    renewedExpirationDuration.TotalMinutes < token.TokenDurationInMinutes
                        ? renewedExpirationDuration
                        : new TimeSpan(0, token.TokenDurationInMinutes, 0));
        }

        /// <summary>
        /// Serialized with System.Text.Json, with the session end stored as UTC ticks.
        /// </summary>
        public class SamlToken
        {
            /// <summary>
            /// Left out of the JSON; SessionExpirationDateUtcTicks carries this value instead.
            /// </summary>
            [JsonIgnore]
            public DateTime SessionExpirationDateUtc { get; set; }
            [JsonPropertyName("sessionId")]
            public string SessionId { get; set; }
            [JsonPropertyName("sessionExpirationDateUtcTicks")]
            public long SessionExpirationDateUtcTicks
            {
                get => SessionExpirationDateUtc.Ticks;
                // Rebuilt with DateTimeKind.Utc so that comparisons with DateTime.UtcNow treat the
                // value as UTC.
                set => SessionExpirationDateUtc = new DateTime(value, DateTimeKind.Utc);
            }
            [JsonPropertyName("tokenDurationInMinutes")]
            public int TokenDurationInMinutes { get; set; }
            [JsonPropertyName("tokenCreationDateUtc")]
            public DateTime TokenCreationDateUtc { get; set; }

            public SamlToken(string sessionId, DateTime sessionExpirationDateUtc, int tokenDurationInMinutes)
            {
                SessionId = sessionId;
                SessionExpirationDateUtc = sessionExpirationDateUtc;
                TokenDurationInMinutes = tokenDurationInMinutes;
                // Stamped at construction; RenewFromProviderToken compares it with the user's last
                // password change.
                TokenCreationDateUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Pending sign-ons keyed by state Guid. A concurrent dictionary is used because
        /// registration, the SAML callback, polling and cleanup may run on different threads.
        /// </summary>
        readonly ConcurrentDictionary<Guid, StateInfo> mAuthenticationIds = new();

        readonly SamlSettings mSettings;
        readonly HttpClient mHttpClient;
        readonly ISamlSignOnUrlBuilder mSamlSignOnUrlBuilder;
        readonly CreatePlasticToken mCreatePlasticToken;
        readonly JwtTokenValidator mJwtTokenValidator;
        readonly IGraphApiConnector mGraphApiConnector;
        readonly IServerConfWrapper mServerConfWrapper;
    }
}
