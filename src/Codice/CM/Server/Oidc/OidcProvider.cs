/*
 * Implements an OpenID Connect login provider for the server's security layer. It also answers
 * user and group lookups. GetSignInInfo registers a state GUID and builds the authorize URL.
 * Authenticate exchanges the returned code for tokens, mints a server token and parks it on that
 * state. GetSEID, called with the state GUID as user name, hands the token out once and removes
 * the state. Lookups go first to the wrapped additional provider and the optional fallback, and
 * their results are merged. Two concurrent dictionaries hold the shared state: pending sign-in
 * states, and synthesized group SEIDs keyed by name. Refresh drops states older than an hour and
 * reloads the signing keys. After Stop, the instance must not be used because the HttpClient is
 * disposed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Web;

using Codice.CM.Common;
using Codice.LogWrapper;
using SecurityManager.Tokens;
using static Codice.CM.Server.Oidc.AuthenticateToken;
using static SecurityManager.Tokens.PersonalAccessToken;

namespace Codice.CM.Server.Oidc
{
    /// <summary>
    /// Sign-in states live only in memory, so a login begun on one instance can only be completed
    /// on the same instance.
    /// </summary>
    internal class OidcProvider : ISEIDProvider
    {
        /// <summary>
        /// Uses DefaultValidateToken for ID token checks; BuildWithValidateToken is the overload
        /// that lets a caller inject a different IValidateToken.
        /// </summary>
        public static OidcProvider Build(
            OidcSettings settings,
            int webPort,
            bool isWebHttps,
            ISEIDProvider additionalProvider,
            IOidcSeidFallback oidcSeidFallback,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            IRenew renewPersonalAccessToken,
            HttpClient httpClient
            )
        {
            return BuildWithValidateToken(settings, webPort, isWebHttps, new DefaultValidateToken(),
                additionalProvider, oidcSeidFallback, createPlasticToken, jwtTokenValidator,
                renewPersonalAccessToken, httpClient);
        }

        /// <summary>
        /// Computes the callback URL once, so the authorize request, the code exchange and the
        /// refresh exchange all send the same redirect_uri, which OAuth requires to match.
        /// </summary>
        internal static OidcProvider BuildWithValidateToken(
            OidcSettings settings,
            int webPort,
            bool isWebHttps,
            IValidateToken validateToken,
            ISEIDProvider additionalProvider,
            IOidcSeidFallback oidcSeidFallback,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            IRenew renewAccessToken,
            HttpClient httpClient
            )
        {
            string signInCallbackUrl = GetCallbackUrl(
                settings.ServerPublicUrl, webPort, isWebHttps, settings.ProviderName);

            // The key set is cached in oidc_signing_keys.json under the server path; Authenticate
            // and RenewToken read CurrentKeySet.Keys from it and Refresh reloads it.
            JsonWebKeySetCache signingKeysCache = JsonWebKeySetCache.Build(
                settings.KeysUrl,
                Path.Combine(ServerPath.Get(), "oidc_signing_keys.json"),
                httpClient,
                TimeSpan.Zero,
                TimeSpan.Zero
            );

            return new OidcProvider(
                settings,
                signInCallbackUrl,
                signingKeysCache,
                validateToken,
                additionalProvider,
                oidcSeidFallback,
                createPlasticToken,
                jwtTokenValidator,
                renewAccessToken,
                httpClient
            );
        }

        public string ProviderName { get { return mSettings.ProviderName; } }

        /// <summary>
        /// True only between GetSignInInfo and the moment the state is consumed by GetSEID, removed
        /// after a failed Authenticate, invalidated, or pruned by Refresh.
        /// </summary>
        public bool IsStateValid(Guid state)
        {
            return mAuthenticationStates.ContainsKey(state);
        }

        /// <summary>
        /// Returns the display name when the provider supplied one, otherwise the SEID data; the
        /// SEID itself is collected later through GetSEID.
        /// </summary>
        public string Authenticate(Guid state, string code)
        {
            // The state was stored previously with TryAdd, but this can be reset during a Refresh.
            // So it's possible is not there.
            if (!mAuthenticationStates.TryGetValue(state, out StateInfo stateInfo))
                throw new ArgumentException("State is not valid", "state");

            // Any failure below, including invalid credentials, discards the state so the same
            // GUID cannot be retried with another code.
            try
            {
                Result result;

                // The state is passed along with the code so the token exchange can check it; the
                // signing keys are a snapshot of the cache at this moment.
                if (!AuthenticateToken.TryFromCode(
                        mSettings.AccessTokenUrl,
                        mSettings.UserInfoUrl,
                        code,
                        mSignInCallBackUrl,
                        state,
                        mSettings.ClientId,
                        mSettings.ClientSecret,
                        mSettings.Issuer,
                        mSettings.AcrValues,
                        mSettings.UserDisplayNameClaim,
                        mSigningKeysCache.CurrentKeySet.Keys,
                        mValidateToken,
                        mHttpClient,
                        out result))
                {
                    throw new CmInvalidCredentialsException();
                }

                // Unless the sub claim is configured as case sensitive it is lowercased, e.g.
                // "JDoe" becomes "jdoe", so repeated logins map to the same SEID.
                string seidUser = mSettings.IsSubClaimCaseSensitive ?
                    result.UserId : result.UserId.ToLowerInvariant();

                // The renewal provider name is only embedded when a refresh token came back;
                // RenewToken rejects any renewal provider other than this provider's name.
                var seidFromResult = mCreatePlasticToken.CreateForOidc(
                    seidUser,
                    result.RefreshToken,
                    result.RefreshToken == null ? null : mSettings.ProviderName,
                    result.AccessToken,
                    DateTime.UtcNow,
                    TimeSpan.FromSeconds(result.TokenExpirationSeconds),
                    false,
                    false);

                // Store the display name in the fallback so it can be searched by it
                mOidcSeidFallback?.AddOrUpdateKnownName(seidFromResult.Data, result.UserDisplayName);

                // The StateInfo instance is the one held in the dictionary, so this assignment is
                // what GetSEID sees; the field is volatile because that read may happen on another
                // thread.
                stateInfo.User = seidFromResult;
                return result.UserDisplayName ?? seidFromResult.Data;
            }
            catch (Exception)
            {
                // Removal happens before the rethrow, and the bare throw keeps the original
                // exception and stack.
                mAuthenticationStates.TryRemove(state, out _);
                throw;
            }
        }

        /// <summary>
        /// TryAdd leaves an existing entry untouched, so calling this twice with the same GUID
        /// keeps the first StateInfo and its start time.
        /// </summary>
        public OidcSignInInfo GetSignInInfo(Guid state)
        {
            mAuthenticationStates.TryAdd(state, new StateInfo());

            OidcSignInInfo signInInfo = new OidcSignInInfo();
            signInInfo.ProviderName = mSettings.ProviderName;

            string signInUrlCallback = mSignInCallBackUrl;

            // With AdditionalScopes "email profile" the scope becomes "openid email profile",
            // encoded with %20 between the words.
            string scope = "openid";

            if (!string.IsNullOrEmpty(mSettings.AdditionalScopes))
                scope = $"{scope} {mSettings.AdditionalScopes}";

            // The state GUID doubles as the nonce; only the scope and redirect_uri are
            // URL-encoded, and client_id is inserted as stored.
            signInInfo.SignInUrl =
                $"{mSettings.AuthorizeUrl}" +
                $"?client_id={mSettings.ClientId}" +
                $"&state={state}" +
                $"&scope={HttpUtility.UrlPathEncode(scope)}" +
                $"&redirect_uri={HttpUtility.UrlEncode(signInUrlCallback)}" +
                $"&response_type=code" +
                $"&nonce={state}";

            // acr_values is appended only when configured, and as stored, without encoding; the
            // same value is also passed to the token exchange.
            if (!string.IsNullOrEmpty(mSettings.AcrValues))
                signInInfo.SignInUrl +=
                    $"&acr_values={mSettings.AcrValues}";

            return signInInfo;
        }

        /// <summary>
        /// Idempotent; removing an unknown GUID does nothing.
        /// </summary>
        public void InvalidateState(Guid state)
        {
            mAuthenticationStates.TryRemove(state, out _);
        }

        /// <summary>
        /// Parameters are ignored; all configuration arrives through Build.
        /// </summary>
        void ISEIDProvider.ConfigureProvider(string parameters)
        {
        }

        // group lookup
        SecurityMember[] ISEIDProvider.GetGroupMembers(string name)
        {
            // Fallback members are placed before the additional provider's members in the merged
            // array.
            SecurityMember[] members = mAdditionalProvider.GetGroupMembers(name);

            if (mOidcSeidFallback == null)
                return members;

            return AdditionalProviderWrapper.MergeArrays(mOidcSeidFallback.GetGroupMembers(name), members);
        }

        SecurityMember[] ISEIDProvider.GetGroups(string pattern)
        {
            SecurityMember[] groups = mAdditionalProvider.GetGroups(pattern);

            if (mOidcSeidFallback == null)
                return groups;

            return AdditionalProviderWrapper.MergeArrays(mOidcSeidFallback.GetGroups(pattern), groups);
        }

        /// <summary>
        /// Only the fallback can list users; without one the result is always empty, and the
        /// additional provider is not asked.
        /// </summary>
        SecurityMember[] ISEIDProvider.GetUsers(string pattern)
        {
            if (mOidcSeidFallback != null)
                return mOidcSeidFallback.GetUsers(pattern);

            return Array.Empty<SecurityMember>();
        }

        SecurityMember ISEIDProvider.GetSecurityMemberFromName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            if (mOidcSeidFallback != null)
            {
                SecurityMember seidMember = mAdditionalProvider.GetSecurityMemberFromName(name);

                if (seidMember != null)
                    return seidMember;

                return mOidcSeidFallback.GetSecurityMemberFromName(name);
            }

            bool isGroup = name[0] == '@';

            if (isGroup)
            {
                name = name.AsSpan(1).ToString();

                if (string.IsNullOrEmpty(name))
                    return null;
            }

            SecurityMember member = mAdditionalProvider.GetSecurityMemberFromName(name);

            return member ?? new SecurityMember(name, isGroup);
        }


        /// <summary>
        /// When a fallback exists, its matches come first in the merge.
        /// </summary>
        SecurityMember[] ISEIDProvider.GetSecurityMembers(string pattern)
        {
            SecurityMember[] one = mAdditionalProvider.GetGroups(pattern);

            if (mOidcSeidFallback == null)
                return one;

            return AdditionalProviderWrapper.MergeArrays(mOidcSeidFallback.GetSecurityMembers(pattern), one);
        }

        /// <summary>
        /// User names are resolved through the fallback, which holds the display names stored by
        /// Authenticate and RenewToken; groups, and all names when there is no fallback, return the
        /// raw SEID data.
        /// </summary>
        string ISEIDProvider.GetNameFromSEID(SEID seid)
        {
            if (!seid.IsGroup && mOidcSeidFallback != null)
                return mOidcSeidFallback.GetNameFromSeid(seid);

            return seid.Data;
        }

        /// <summary>
        /// Users never reach the additional provider: they come from the fallback or are built
        /// directly. Groups are tried in order against the additional provider, the name cache, the
        /// fallback, and then the additional provider again without the '@'. Only then is a new
        /// SEID created and cached.
        /// </summary>
        SEID ISEIDProvider.GetSEIDFromName(string name, bool bIsGroup)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            if (!bIsGroup)
            {
                return mOidcSeidFallback != null ?
                    mOidcSeidFallback.GetSeidFromName(name, false) :
                    new SEID(name, false);
            }

            SEID seid = mAdditionalProvider.GetSEIDFromName(name, true);
            if (seid != null)
                return seid;

            if (mGroupsReferenceByNameCache.TryGetValue(name, out seid))
                return seid;

            if (mOidcSeidFallback != null)
                return mOidcSeidFallback.GetSeidFromName(name, true);

            // Stripping lets "@devs" and "devs" end on the same cached SEID; a bare "@" yields
            // null.
            if (name[0] == '@')
            {
                name = name.AsSpan(1).ToString();

                if (string.IsNullOrEmpty(name))
                    return null;
            }

            seid = mAdditionalProvider.GetSEIDFromName(name, true);

            // GetOrAdd returns the single stored instance to every caller, so concurrent lookups
            // of a new group agree on one SEID.
            seid ??= mGroupsReferenceByNameCache.GetOrAdd(name, group => new SEID(group, true));

            return seid;
        }

        /// <summary>
        /// Group SEIDs only get the additional provider's groups. For users, groups come from the
        /// user info endpoint only when both GroupsField and UserInfoUrl are set; otherwise they
        /// come from the additional provider plus the fallback.
        /// </summary>
        SEID[] ISEIDProvider.GetSEIDGroups(SEID seid)
        {
            SEID[] additionalProvederSeidGroups = mAdditionalProvider.GetSEIDGroups(seid);

            if (seid.IsGroup)
                return additionalProvederSeidGroups;

            if (string.IsNullOrEmpty(mSettings.GroupsField) || string.IsNullOrEmpty(mSettings.UserInfoUrl))
            {
                if (mOidcSeidFallback == null)
                    return additionalProvederSeidGroups;

                return AdditionalProviderWrapper.MergeArrays(additionalProvederSeidGroups,
                    mOidcSeidFallback.GetSeidGroups(seid));
            }

            // In this mode the server token carried in the password is required; without it the
            // user cannot be resolved.
            if (string.IsNullOrEmpty(seid.Password))
            {
                throw new CmInvalidCredentialsException();
            }

            // Trust is checked before any claim is read; an expired but trusted token raises
            // CmTokenExpiredException, so callers can tell it apart from bad credentials.
            TokenValidationResult result = mJwtTokenValidator.Validate(seid.Password, out var jwtSecToken);

            if (!JwtTokenValidator.CanPayloadBeTrusted(result) || jwtSecToken == null)
                throw new CmInvalidCredentialsException();

            if (JwtTokenValidator.GetTokenType(jwtSecToken) != JwtTokenValidator.TokenType.Plastic)
                throw new CmInvalidCredentialsException();

            if (result == TokenValidationResult.Expired)
                throw new CmTokenExpiredException(seid.Data);

            // Case-insensitive, matching the optional lowercasing of the subject in Authenticate.
            if (!string.Equals(jwtSecToken.Subject, seid.Data, StringComparison.InvariantCultureIgnoreCase))
                throw new CmInvalidCredentialsException();

            // Personal access tokens take the same path as unconfigured group lookup, and the user
            // info endpoint is not called.
            string provider = JwtTokenValidator.GetClaimString(jwtSecToken, "prv");
            if (PersonalAccessToken.IsPersonalAccessTokenProvider(provider))
            {
                if (mOidcSeidFallback == null)
                    return additionalProvederSeidGroups;

                return AdditionalProviderWrapper.MergeArrays(additionalProvederSeidGroups,
                    mOidcSeidFallback.GetSeidGroups(seid));
            }

            // The embedded provider access token is needed to call the user info endpoint; a token
            // without it is rejected.
            string accessToken = JwtTokenValidator.GetClaimString(
                jwtSecToken, "atk");

            if (string.IsNullOrEmpty(accessToken))
                throw new CmInvalidCredentialsException();

            // The group name cache is handed over as well, so names seen here are shared with
            // GetSEIDFromName and IsKnownGroup.
            return AdditionalProviderWrapper.MergeArrays(
                GetUserGroups.FromOidc(
                    mSettings.UserInfoUrl,
                    mSettings.GroupsField,
                    accessToken,
                    mGroupsReferenceByNameCache,
                    mHttpClient),
                additionalProvederSeidGroups);
        }

        bool ISEIDProvider.IsKnownSeid(SEID seid)
        {
            if (!seid.IsGroup)
                return IsKnownUser(seid);

            return IsKnownGroup(seid);
        }
        // end group lookup

        SEID ISEIDProvider.GetSEID(string user, string password, short clientBuildNumber)
        {
            // A non-empty password is tried as a token first. Ok returns at once, and every result
            // other than UnknownFormat is rejected. Only UnknownFormat falls through to the
            // state-GUID login below.
            if (!string.IsNullOrEmpty(password))
            {
                // The callbacks keep the user id as given, accept any id, and renew OIDC tokens
                // through RenewToken.
                TokenValidationResult tokenResult = GetSeidFromToken.TryGet(
                    0,
                    user,
                    password,
                    mJwtTokenValidator,
                    null,
                    mCreatePlasticToken,
                    ResolveUserIdFromCallingUser,
                    null,
                    IsValidUser,
                    mRenewPersonalAccessToken,
                    RenewToken,
                    null,
                    out SEID seidFromToken);

                if (tokenResult == TokenValidationResult.Ok)
                {
                    return seidFromToken;
                }

                if (tokenResult != TokenValidationResult.UnknownFormat)
                    throw new CmInvalidCredentialsException();
            }

            // In the state path the user name must be the GUID from GetSignInInfo.
            if (!Guid.TryParse(user, out var state))
            {
                throw new CmInvalidCredentialsException();
            }

            if (!mAuthenticationStates.TryGetValue(state, out var stateInfo))
            {
                throw new CmInvalidCredentialsException();
            }

            SEID stateUser = stateInfo.User;
            // Authenticate has not finished yet; the state is kept so the caller can retry until
            // it does.
            if (stateUser == null)
                throw new CmOidcStateAuthenticationPendingException(state);

            // Removing the state makes the SEID retrievable exactly once per sign-in.
            mAuthenticationStates.TryRemove(state, out _);

            return stateUser;
        }

        /// <summary>
        /// Returns false without trying when either the validator or the token factory is absent.
        /// </summary>
        bool ISEIDProvider.TryAuthenticateFromToken(string token, out SEID seid)
        {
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
                 mRenewPersonalAccessToken,
                 null,
                 null,
                 out seid) == TokenValidationResult.Ok;
        }

        /// <summary>
        /// No refresh token or renewal provider is embedded, so these SEIDs cannot be renewed
        /// through RenewToken.
        /// </summary>
        SEID ISEIDProvider.GetSEIDForInternalCall(string name, TimeSpan expiration)
        {
            return mCreatePlasticToken.CreateWithCustomExpiration(
                name,
                null,
                null,
                DateTimeOffset.UtcNow,
                expiration,
                false,
                false);
        }

        TokenValidationResult ISEIDProvider.ValidateCredentials(SEID seid)
        {
            return ValidateTokenCredentials.FromSeid(seid, mJwtTokenValidator, null, null, null);
        }

        /// <summary>
        /// Only the validator is checked for null here; the token factory is passed on as is.
        /// </summary>
        bool ISEIDProvider.TryAuthenticateFromUserAndPassword(string user, string password, out SEID seid)
        {
            if (mJwtTokenValidator == null)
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
                 mRenewPersonalAccessToken,
                 null,
                 null,
                 out seid) == TokenValidationResult.Ok;
        }

        /// <summary>
        /// Order: additional provider, stale state cleanup, signing keys, then fallback caches; key
        /// loading is not cancellable.
        /// </summary>
        void ISEIDProvider.Refresh()
        {
            mAdditionalProvider.Refresh();
            CleanUpOutOfDateStates(mAuthenticationStates);
            mSigningKeysCache.Refresh(CancellationToken.None);
            mOidcSeidFallback?.ClearCaches();
        }

        /// <summary>
        /// Disposes the HttpClient received in Build, so token exchanges, renewals and group
        /// queries cannot run afterwards.
        /// </summary>
        void ISEIDProvider.Stop()
        {
            mAdditionalProvider.Stop();
            mAuthenticationStates.Clear();
            mHttpClient.Dispose();
        }

        /// <summary>
        /// The additional provider is wrapped together with this instance, and every lookup above
        /// goes through that wrapper.
        /// </summary>
        OidcProvider(
            OidcSettings settings,
            string signInCallBackUrl,
            JsonWebKeySetCache signingKeysCache,
            IValidateToken validateToken,
            ISEIDProvider additionalProvider,
            IOidcSeidFallback oidcSeidFallback,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            IRenew renewPersonalAccessToken,
            HttpClient httpClient)
        {
            mSettings = settings;
            mSignInCallBackUrl = signInCallBackUrl;
            mSigningKeysCache = signingKeysCache;
            mValidateToken = validateToken;
            mOidcSeidFallback = oidcSeidFallback;
            mAdditionalProvider = new AdditionalProviderWrapper(this, additionalProvider);
            mCreatePlasticToken = createPlasticToken;
            mJwtTokenValidator = jwtTokenValidator;
            mRenewPersonalAccessToken = renewPersonalAccessToken;
            mHttpClient = httpClient;
        }

        /// <summary>
        /// States older than one hour are dropped whether or not they completed. For example, at
        /// 11:05 the cutoff is 10:05, so a state from 10:00 goes and one from 10:30 stays.
        /// </summary>
        static void CleanUpOutOfDateStates(ConcurrentDictionary<Guid, StateInfo> authenticationStates)
        {
            if (authenticationStates.Count == 0)
                return;

            DateTime minStateDate = DateTime.UtcNow.AddHours(-1);

            // Matches are collected first and removed afterwards; the pair overload of TryRemove
            // only removes an entry still mapped to that same StateInfo.
            var toRemove = new List<KeyValuePair<Guid, StateInfo>>();
            foreach (KeyValuePair<Guid, StateInfo> item in authenticationStates)
            {
                if (item.Value.StartDateUtc >= minStateDate)
                    continue;

                toRemove.Add(item);
            }

            foreach (KeyValuePair<Guid, StateInfo> item in toRemove)
            {
                authenticationStates.TryRemove(item);
            }
        }

        /// <summary>
        /// Passed to GetSeidFromToken.TryGet; every user id is accepted here.
        /// </summary>
        static bool IsValidUser(string userId)
        {
            return true;
        }

        /// <summary>
        /// Groups are known through the additional provider or the name cache. Without a fallback
        /// every group counts as known; otherwise the fallback decides.
        /// </summary>
        bool IsKnownGroup(SEID seid)
        {
            if (mAdditionalProvider.IsKnownSeid(seid))
                return true;

            if (mGroupsReferenceByNameCache.ContainsKey(seid.Data))
                return true;

            if (mOidcSeidFallback == null)
                return true;

            return mOidcSeidFallback.IsKnownGroup(seid);
        }

        /// <summary>
        /// Without a token, the fallback decides, and with no fallback the user counts as known.
        /// With a token, the user is known only if it is a trusted server token whose subject
        /// matches. An expired token raises an exception instead of returning false.
        /// </summary>
        bool IsKnownUser(SEID seid)
        {
            if (string.IsNullOrEmpty(seid.Password))
            {
                if (mOidcSeidFallback == null)
                    return true;

                return mOidcSeidFallback.IsKnownUser(seid);
            }

            TokenValidationResult result = mJwtTokenValidator.Validate(seid.Password, out var jwtSecToken);

            if (!JwtTokenValidator.CanPayloadBeTrusted(result) || jwtSecToken == null)
                return false;

            if (JwtTokenValidator.GetTokenType(jwtSecToken) != JwtTokenValidator.TokenType.Plastic)
                return false;

            if (result == TokenValidationResult.Expired)
                throw new CmTokenExpiredException(seid.Data);

            return string.Equals(jwtSecToken.Subject, seid.Data, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Identity mapping: the calling user is already the user id.
        /// </summary>
        string ResolveUserIdFromCallingUser(string callingUser)
        {
            return callingUser;
        }

        /// <summary>
        /// Renewal is accepted only for this provider's name (case-insensitive), and only if the
        /// refreshed identity matches userId. Unlike Authenticate, the provider name is always
        /// embedded in the new SEID, even when no new refresh token is returned.
        /// </summary>
        SEID RenewToken(string userId, string renewal, string renewalProvider)
        {
            if (!string.Equals(renewalProvider, mSettings.ProviderName, StringComparison.InvariantCultureIgnoreCase))
                throw new CmInvalidCredentialsException();

            if (!AuthenticateToken.TryFromRefreshToken(
                        mSettings.AccessTokenUrl,
                        mSettings.UserInfoUrl,
                        renewal,
                        mSignInCallBackUrl,
                        mSettings.ClientId,
                        mSettings.ClientSecret,
                        mSettings.Issuer,
                        mSettings.AcrValues,
                        mSettings.UserDisplayNameClaim,
                        mSigningKeysCache.CurrentKeySet.Keys,
                        mValidateToken,
                        mHttpClient,
                        out var result))
            {
                throw new CmInvalidCredentialsException();
            }

            if (!string.Equals(result.UserId, userId, StringComparison.InvariantCultureIgnoreCase))
                throw new CmInvalidCredentialsException();

            string seidUser = mSettings.IsSubClaimCaseSensitive ? result.UserId :
                result.UserId.ToLowerInvariant();

            var seid = mCreatePlasticToken.CreateForOidc(
                seidUser,
                result.RefreshToken,
                mSettings.ProviderName,
                result.AccessToken,
                DateTimeOffset.UtcNow,
                TimeSpan.FromSeconds(result.TokenExpirationSeconds),
                false,
                false);

            // Store the display name in the fallback so it can be searched by it
            mOidcSeidFallback?.AddOrUpdateKnownName(seid.Data, result.UserDisplayName);
            return seid;
        }

        /// <summary>
        /// No trailing slash handling or encoding is applied; publicUrl must be a bare host and
        /// providerName is used verbatim in the path.
        /// </summary>
        static string GetCallbackUrl(string publicUrl, int webPort, bool isWebHttps, string providerName)
        {
            string protocol = isWebHttps ? "https" : "http";

            return $"{protocol}://{publicUrl}:{webPort}/account/oauth/{providerName}/callback";
        }

        /// <summary>
        /// Sign-in states keyed by the state GUID: added by GetSignInInfo, filled by Authenticate,
        /// consumed by GetSEID, pruned by Refresh and cleared by Stop.
        /// </summary>
        readonly ConcurrentDictionary<Guid, StateInfo> mAuthenticationStates = new ();
        readonly OidcSettings mSettings;
        private readonly JsonWebKeySetCache mSigningKeysCache;
        private readonly string mSignInCallBackUrl;
        private readonly IValidateToken mValidateToken;
        /// <summary>
        /// This is the AdditionalProviderWrapper built in the constructor, not the raw provider
        /// passed to Build.
        /// </summary>
        private readonly ISEIDProvider mAdditionalProvider;
        /// <summary>
        /// May be null; every use in this class checks for that first.
        /// </summary>
        private readonly IOidcSeidFallback mOidcSeidFallback;
        private readonly CreatePlasticToken mCreatePlasticToken;
        private readonly JwtTokenValidator mJwtTokenValidator;
        private readonly IRenew mRenewPersonalAccessToken;
        private readonly HttpClient mHttpClient;
        static readonly ILog mLog = LogManager.GetLogger("OIDC");

        /// <summary>
        /// Group SEIDs keyed by name without '@', shared by GetSEIDFromName, IsKnownGroup and the
        /// user info group lookup.
        /// </summary>
        readonly ConcurrentDictionary<string, SEID> mGroupsReferenceByNameCache = new ();

        /// <summary>
        /// User stays null until Authenticate succeeds. StartDateUtc is fixed at creation and is
        /// the only age CleanUpOutOfDateStates looks at.
        /// </summary>
        class StateInfo
        {
            internal volatile SEID User = null;
            internal readonly DateTime StartDateUtc = DateTime.UtcNow;
        }
    }
}
