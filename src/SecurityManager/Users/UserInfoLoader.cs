/*
 * Serves one organization's user and group lookups, authentication checks and membership questions
 * by pairing a SEID provider chosen from server configuration with a private cache of known
 * members and their groups. InitializeProvider builds the provider and the SEID getter, which the
 * lookup and authentication methods dereference, so it must run before them. It also registers the
 * instance with the activity scheduler unless reloading is disabled. Each scheduled run refreshes
 * the provider, then reloads cached group lists, clearing the organization's permission cache when
 * a member's groups change. Local-only edition servers answer most queries with just the calling
 * user.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.CloudProvider;
using Codice.CM.Server.AdProvider;
using Codice.CM.Server.LdapProvider;
using Codice.CM.Server.LocalGroupProvider;
using Codice.CM.Server.UpProvider;
using Codice.CM.Server.Oidc;
using Codice.CM.Server.Saml;
using Codice.LogWrapper;
using PlasticPipe.Server;
using SecurityManager.CheckPerm;
using SecurityManager.Tokens;
using static SecurityManager.Tokens.PersonalAccessToken;
using SecurityManager.Users.GetSeid;

namespace SecurityManager.Users
{
    /// <summary>
    /// Implements IScheduledActivity so the scheduler calls Execute at the configured reload
    /// frequency; each instance serves the single organization held in mOrganization and mOrgId.
    /// </summary>
    public class UserInfoLoader : IScheduledActivity
    {
        /// <summary>
        /// Called with the organization id before a user may log in, authenticate or pass
        /// credential validation; it returns nothing, so it can only stop those flows by throwing.
        /// </summary>
        public interface InactiveSeidChecker
        {
            void CheckInactive(uint orgId, SEID user);
        };

        /// <summary>
        /// Exposes the provider built by InitializeProvider; it is null until that call.
        /// </summary>
        public ISEIDProvider SEIDProvider { get { return mProvider; } }

        /// <summary>
        /// mProvider and mGetSeid are assigned only here, so this has to run after construction and
        /// before any lookup, authentication or Refresh call.
        /// </summary>
        internal void InitializeProvider(
            ServerConf serverConf,
            AuthTokenV4 authTokenV4,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            LdapTokensV1 ldapTokensV1,
            IActiveAlertChannel activeAlertChannel)
        {
            // The provider gets mMembersCache so that changes pushed by the cloud provider land in
            // the same cache the membership checks read.
            mProvider = CreateProvider(
                serverConf,
                mOrganization,
                mOrgId,
                mMembersCache,
                authTokenV4,
                createPlasticToken,
                jwtTokenValidator,
                ldapTokensV1,
                mIsLocalOnlyEditionServer);

            mGetSeid = CreateGetSEID(
                serverConf,
                mOrganization,
                mIsLocalOnlyEditionServer,
                activeAlertChannel);

            // Unit tests and servers with user reload turned off still get a working provider, but
            // no scheduled refresh.
            if (ServerConf.UnitTesting ||
                serverConf.IsUserReloadDisabled())
                return;

            // Stored so Execute can tell when the configured frequency later changes.
            mReloadFrequency = ActivityFrequencies.GetLoadUsersFrequency();
            // The activity name carries the organization only when one is set, e.g. organization
            // "org1" registers as "User Info loader for 'org1'".
            ActivityScheduler.Get().RegisterActivity(
                this,
                mReloadFrequency,
                string.IsNullOrEmpty(mOrganization) ?
                    "User Info loader" : "User Info loader for '" + mOrganization + "'");
        }

        /// <summary>
        /// Resolves the organization id once from the configured organizations; the provider is
        /// created later by InitializeProvider, not here.
        /// </summary>
        public UserInfoLoader(string organization, InactiveSeidChecker inactiveSeidChecker, bool bIsLocalOnlyEditionServer)
        {
            mOrganization = organization;
            mOrgId = Organizations.GetOrganizationIdFromName(Organizations.GetIfConfigured(), organization);
            mInactiveSeidChecker = inactiveSeidChecker;
            mIsLocalOnlyEditionServer = bIsLocalOnlyEditionServer;
        }

        /// <summary>
        /// Unregisters first so no new scheduled refresh starts against a provider being stopped;
        /// the null-conditional call lets an instance whose provider was never initialized be
        /// stopped.
        /// </summary>
        public void Stop()
        {
            ActivityScheduler.Get().UnregisterActivity(this);
            mProvider?.Stop();
        }

        /// <summary>
        /// Scheduler entry point: refreshes provider and cache, then adopts a changed reload
        /// frequency. Every exception is logged as a warning and swallowed, so none escapes to the
        /// scheduler.
        /// </summary>
        void IScheduledActivity.Execute(CancellationToken cancellationToken)
        {
            try
            {
                // Re-reads the global configuration on each run, so turning reload off takes
                // effect without unregistering the activity.
                if (ServerConf.UnitTesting || ServerConf.Get().IsUserReloadDisabled())
                    return;

                Refresh(cancellationToken);

                // E.g. a stored 600000 ms against a configured 300000 ms updates the scheduler,
                // logs the change and stores 300000; equal values return early with nothing
                // logged.
                int newFrequency = ActivityFrequencies.GetLoadUsersFrequency();
                if (newFrequency == mReloadFrequency)
                    return;

                ActivityScheduler.Get().UpdateActivityFrequency(this, newFrequency);

                mLog.DebugFormat(
                    "User info reload frequency update from {0}ms to {1}ms.",
                    mReloadFrequency,
                    newFrequency);

                mReloadFrequency = newFrequency;
            }
            catch (Exception e)
            {
                // Format argument 1 is the newline, 0 the message and 2 the stack trace.
                mLog.WarnFormat("Users info cannot be updated because of the following error:" +
                    "{1}\tError:{0}{1}\tStackTrace:{2}",
                    e.Message, Environment.NewLine, e.StackTrace);
            }
        }

        /// <summary>
        /// Plain pass-throughs to the provider; they skip both the local-only shortcuts and the
        /// member cache.
        /// </summary>
        internal SEID GetSEIDFromName(string name, bool bIsGroup)
        {
            return mProvider.GetSEIDFromName(name, bIsGroup);
        }

        internal string GetNameFromSEID(SEID seid)
        {
            return mProvider.GetNameFromSEID(seid);
        }

        internal SEID GetSEIDForInternalCall(string userName, TimeSpan expiration)
        {
            return mProvider.GetSEIDForInternalCall(userName, expiration);
        }

        /// <summary>
        /// On local-only edition servers the pattern is ignored and the only member returned is the
        /// calling user, as a non-group.
        /// </summary>
        internal SecurityMember[] GetSecurityMembers(string pattern, SEID user)
        {
            if (mIsLocalOnlyEditionServer)
                return GetUserAsSecurityMember(user);

            return mProvider.GetSecurityMembers(pattern);
        }

        internal SecurityMember[] GetUsers(string pattern, SEID user)
        {
            if (mIsLocalOnlyEditionServer)
                return GetUserAsSecurityMember(user);

            return mProvider.GetUsers(pattern);
        }

        /// <summary>
        /// Local-only edition servers have no groups, so any pattern yields an empty array.
        /// </summary>
        internal SecurityMember[] GetGroups(string pattern)
        {
            if (mIsLocalOnlyEditionServer)
                return new SecurityMember[0];

            return mProvider.GetGroups(pattern);
        }

        /// <summary>
        /// Returns a group's direct members, or with solveGroupMembersRecursively the flattened set
        /// of non-group members reachable through nested groups.
        /// </summary>
        internal SecurityMember[] GetGroupSecurityMembers(
            string name, bool solveGroupMembersRecursively)
        {
            if (mIsLocalOnlyEditionServer)
                return new SecurityMember[0];

            SecurityMember[] sMembers = mProvider.GetGroupMembers(name);

            // An empty or null answer is ambiguous: a group the provider knows but that has no
            // members yields an empty array, while an unknown name raises SECURITY_GROUP_UNKNOWN.
            if (sMembers == null || sMembers.Length == 0)
            {
                SEID seid = mProvider.GetSEIDFromName(name, true);

                if (mProvider.IsKnownSeid(seid))
                    return Array.Empty<SecurityMember>();

                throw new CmSecurityException("SECURITY_GROUP_UNKNOWN", name);
            }

            if (!solveGroupMembersRecursively)
                return sMembers;

            // Breadth-first walk over the queue; loadedGroups starts with the requested group so a
            // cycle back to it is never expanded.
            List<SecurityMember> retSecMembers = new List<SecurityMember>();
            HashSet<string> loadedGroups = new HashSet<string>() { name };
            Queue<SecurityMember> pendingMembers =
                new Queue<SecurityMember>(sMembers);

            while (pendingMembers.Count > 0)
            {
                SecurityMember sm = pendingMembers.Dequeue();
                // Users are kept once each, as judged by List.Contains, so a user reached through
                // several groups appears a single time.
                if (!sm.IsGroup)
                {
                    if (!retSecMembers.Contains(sm))
                        retSecMembers.Add(sm);
                    continue;
                }

                // Each nested group is expanded at most once; e.g. A contains B and B contains A,
                // so when A reappears among B's members it is skipped and the loop ends.
                if (loadedGroups.Contains(sm.Name))
                    continue;

                loadedGroups.Add(sm.Name);

                SecurityMember[] loadedSubmembers =
                    mProvider.GetGroupMembers(sm.Name);

                // A nested group for which the provider returns null contributes nothing; unlike
                // the top-level group, it is not checked or reported as unknown.
                if (loadedSubmembers == null)
                    continue;

                foreach (SecurityMember subMember in loadedSubmembers)
                    pendingMembers.Enqueue(subMember);
            }
            // Only users reach the result; nested group entries are consumed by the walk.
            return retSecMembers.ToArray();
        }

        /// <summary>
        /// On local-only edition servers only the caller's own name resolves, by ordinal string
        /// equality; any other name gives null.
        /// </summary>
        internal SecurityMember GetSecurityMemberFromName(string name, SEID user)
        {
            if (mIsLocalOnlyEditionServer)
            {
                if (name == user.Data)
                    return GetUserAsSecurityMember(user)[0];
                else
                    return null;
            }

            return mProvider.GetSecurityMemberFromName(name);
        }

        /// <summary>
        /// A null object owner counts as owned by anyone, so the check passes; otherwise owner must
        /// be that user, or the object owner must be everybody or a group containing owner.
        /// </summary>
        internal bool IsOwner(SEID objOwner, SEID owner)
        {
            if (objOwner == null)
                return true;

            return IsUserContainedOn(owner, objOwner);
        }

        /// <summary>
        /// Everybody and owner pass directly. Any other SEID goes through CheckIsKnownMember, which
        /// throws CmUserUnknownException when the provider does not know it, so the method returns
        /// false only for null.
        /// </summary>
        internal bool IsKnownSEID(SEID seidToCheck)
        {
            if (seidToCheck == null)
                return false;

            if (seidToCheck.Equals(SEIDConsts.EVERYBODY_SEID))
                return true;

            if (seidToCheck.Equals(SEIDConsts.OWNER_SEID))
                return true;

            mMembersCache.CheckIsKnownMember(seidToCheck, mIsLocalOnlyEditionServer, mProvider);

            return true;
        }

        /// <summary>
        /// Signals failure by throwing. Web UI calls and local-only servers skip every check;
        /// groups and the two pseudo SEIDs are rejected as unknown users; then the inactive check
        /// runs before the known-member check.
        /// </summary>
        public void CheckUserCanLogin(SEID seidToCheck, PlasticMethodCall methodCall)
        {
            if (methodCall != null && methodCall.IsWebUICall)
                return;

            if (mIsLocalOnlyEditionServer)
                return;

            if (!IsRegularUser(seidToCheck))
                throw new CmUserUnknownException(seidToCheck.Data);

            mInactiveSeidChecker.CheckInactive(mOrgId, seidToCheck);
            mMembersCache.CheckIsKnownMember(seidToCheck, mIsLocalOnlyEditionServer, mProvider);
        }

        /// <summary>
        /// The provider validates the token first; a yielded SEID that is not a regular, active,
        /// known user is rejected, and seid is reset to null so a caller never receives an identity
        /// for a rejected attempt.
        /// </summary>
        internal bool TryAuthenticateFromToken(string token, out SEID seid)
        {
            if (!mProvider.TryAuthenticateFromToken(token, out seid))
                return false;

            if (CanUserAuthenticate(mOrgId, seid))
                return true;

            seid = null;
            return false;
        }

        internal bool TryAuthenticateFromUserAndPassword(string user, string password, out SEID seid)
        {
            if (!mProvider.TryAuthenticateFromUserAndPassword(user, password, out seid))
                return false;

            if (CanUserAuthenticate(mOrgId, seid))
                return true;

            seid = null;
            return false;
        }

        /// <summary>
        /// Validation with no administrator exemption, so the inactive check always applies.
        /// </summary>
        internal TokenValidationResult ValidateCredentials(SEID seid)
        {
            return ValidateUserCredentials(seid, null);
        }

        /// <summary>
        /// Same validation, except the inactive check is skipped when seid is an administrator
        /// under admin.
        /// </summary>
        internal TokenValidationResult ValidateCredentialsAllowingInactiveAdministrator(SEID seid, SEID admin)
        {
            return ValidateUserCredentials(seid, admin);
        }

        /// <summary>
        /// The two pseudo SEIDs belong to no groups and are answered without touching the cache;
        /// other SEIDs may trigger a provider lookup, which throws for unknown SEIDs.
        /// </summary>
        internal IList<SEID> GetSEIDGroups(SEID seid)
        {
            if (seid.Equals(SEIDConsts.EVERYBODY_SEID) ||
                seid.Equals(SEIDConsts.OWNER_SEID))
                return new List<SEID>(0);

            return mMembersCache.GetMembersGroups(mOrgId, seid, mIsLocalOnlyEditionServer, mProvider);
        }

        /// <summary>
        /// On local-only edition servers everyone is an administrator. A null or everybody admin
        /// SEID makes no one an administrator, since everybody would otherwise contain every user.
        /// </summary>
        public bool IsAdministrator(SEID seidToCheck, SEID admin)
        {
            if (mIsLocalOnlyEditionServer)
                return true;

            if (admin == null || admin.Equals(SEIDConsts.EVERYBODY_SEID))
                return false;

            return IsUserContainedOn(seidToCheck, admin);
        }

        internal bool IsUserContainedOn(SEID user, SEID seid)
        {
            // A user is inside himself
            if (user.Equals(seid))
                return true;

            // EVERYBODY contains all users, even users with no groups
            if (seid.Equals(SEIDConsts.EVERYBODY_SEID))
                return true;

            // If it is a user not found on a group, return false
            if (!seid.IsGroup)
                return false;

            // To prevent circular references with Everybody and Owner
            if (user.Equals(SEIDConsts.EVERYBODY_SEID) ||
                user.Equals(SEIDConsts.OWNER_SEID))
                return false;

            // Group membership comes from the cache, loaded from the provider on a miss; on
            // local-only servers MemberContainsGroup returns false.
            return mMembersCache.MemberContainsGroup(
                mOrgId, user, seid, mIsLocalOnlyEditionServer, mProvider);
        }

        /// <summary>
        /// The result is marked as a known user so a following CheckIsKnownMember is answered from
        /// the cache; if the getter throws, nothing is cached.
        /// </summary>
        internal SEID GetSEID(string user, string password, short clientBuildNumber)
        {
            SEID result = mGetSeid.Get(mProvider, user, password, clientBuildNumber);

            mMembersCache.SetKnownUser(result);

            return result;
        }

        /// <summary>
        /// Cancellation is checked before each of the two stages, so a cancelled run may leave the
        /// provider refreshed but the cache not.
        /// </summary>
        internal void Refresh(CancellationToken cancellationToken)
        {
            // TickCount serves only the elapsed milliseconds in the closing debug message.
            long startTime = Environment.TickCount;

            string organizationName = string.IsNullOrEmpty(mOrganization) ?
                "" : " for '" + mOrganization + "'";

            mLog.Debug("Start refreshing the MemberInfo cache" +
                organizationName + " as scheduled activity");

            if (cancellationToken.IsCancellationRequested)
                return;

            mProvider.Refresh();

            if (cancellationToken.IsCancellationRequested)
                return;

            mMembersCache.Refresh(mOrgId, mProvider, cancellationToken);

            mLog.DebugFormat(
                "Finished refreshing the MemberInfo cache{0} in {1} ms",
                organizationName,
                Environment.TickCount - startTime);
        }

        /// <summary>
        /// Reloads a single user's groups; see MembersCache.ReloadUser for how users the provider
        /// no longer returns are dropped.
        /// </summary>
        internal void ReloadUserFromProvider(SEID seid)
        {
            mMembersCache.ReloadUser(mOrgId, mProvider, seid);
        }

        /// <summary>
        /// Post-authentication gate shared by both Try methods: any exception from the checks, such
        /// as an inactive or unknown user, becomes false with an info log instead of propagating.
        /// </summary>
        bool CanUserAuthenticate(uint orgId, SEID seid)
        {
            try
            {
                if (!IsRegularUser(seid))
                    return false;

                // Local-only servers still require a regular user but skip the inactive and
                // known-member checks.
                if (mIsLocalOnlyEditionServer)
                    return true;

                mInactiveSeidChecker.CheckInactive(orgId, seid);
                mMembersCache.CheckIsKnownMember(seid, mIsLocalOnlyEditionServer, mProvider);
                return true;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("User '{0}' cannot authenticate. Error: {1}", seid.Data, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Provider validation runs before the inactive and known-member checks; a non-Ok result is
        /// returned as is, without those checks.
        /// </summary>
        TokenValidationResult ValidateUserCredentials(SEID seid, SEID admin)
        {
            if (!IsRegularUser(seid))
                throw new CmUserUnknownException(seid.Data);

            if (mIsLocalOnlyEditionServer)
                return TokenValidationResult.Ok;

            TokenValidationResult tokenValidationResult = mProvider.ValidateCredentials(seid);
            if (tokenValidationResult != TokenValidationResult.Ok)
                return tokenValidationResult;

            // An administrator under admin is exempt only from the inactive check; the
            // known-member check still applies.
            if (admin == null ||
                !IsAdministrator(seid, admin))
            {
                mInactiveSeidChecker.CheckInactive(mOrgId, seid);
            }

            mMembersCache.CheckIsKnownMember(seid, mIsLocalOnlyEditionServer, mProvider);

            return TokenValidationResult.Ok;
        }

        /// <summary>
        /// Wraps the caller's SEID data as a one-element, non-group member array for the local-only
        /// paths.
        /// </summary>
        static SecurityMember[] GetUserAsSecurityMember(SEID user)
        {
            return new SecurityMember[] { new SecurityMember(user.Data, false) };
        }

        /// <summary>
        /// Picks and configures the provider in this order: cloud servers in LDAP mode, then
        /// local-only editions, then the configured working mode.
        /// </summary>
        static ISEIDProvider CreateProvider(
            ServerConf serverConf,
            string organization,
            uint orgId,
            MembersCache membersCache,
            AuthTokenV4 authTokenV4,
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            LdapTokensV1 ldapTokensV1,
            bool bIsLocalOnlyEditionServer)
        {
            // Cloud servers in LDAP mode get the cloud provider even when running as a local-only
            // edition, because this check comes first.
            if (serverConf.IsCloud2() &&
                serverConf.GetSEIDWorkingMode() ==
                    Codice.CM.Common.SEIDWorkingMode.LDAPWorkingMode)
            {
                // Test organization entries swap in test clients for organizations whose names
                // start with a configured prefix.
                List<TestOrganizationUsers> testOrganizationUsers = serverConf.GetTestOrganizationUsers();
                CloudProvider.IGetOrganizationInfo client = GetCloudProviderOrganizationsMembersClient(organization, testOrganizationUsers);
                CloudProvider.IStoreOrganizationInfo storeOrganizationInfo = GetStoreOrganizationInfo(orgId, organization, testOrganizationUsers);

                // UpdateSecurityInfo shares mMembersCache with this loader, so refreshes requested
                // by the cloud provider update the same cache that membership checks use.
                return CloudProvider.Build(
                    orgId,
                    organization,
                    client,
                    storeOrganizationInfo,
                    new UpdateSecurityInfo(orgId, membersCache),
                    new AncientAncientUnityIdApi(),
                    new GalviLioClient(),
                    new OktaApiClient(),
                    new UserApiKeysApiClient(),
                    new UnityServicesUserApiClient(
                        serverConf.GetUnityServicesBaseUrl(),
                        new System.Net.Http.HttpClient()),
                    authTokenV4,
                    createPlasticToken,
                    jwtTokenValidator,
                    new Renew(createPlasticToken),
                    TimeSpan.FromMinutes(1),
                    ServerConf.Get().IsMultiInstanceServer());
            }

            // Local-only editions use name-based local groups with an empty configuration string
            // and never receive the security config applied after the switch.
            if (bIsLocalOnlyEditionServer)
            {
                ISEIDProvider provider = new LocalGroupSEIDProvider(
                    Codice.CM.Common.SEIDWorkingMode.NameWorkingMode);

                provider.ConfigureProvider(string.Empty);
                return provider;
            }

            Codice.CM.Common.SEIDWorkingMode workingMode = serverConf.GetSEIDWorkingMode();
            // Mixed authentication adds an UpProvider as additional provider in the LDAP and AD
            // modes only.
            bool bUsingMixedAuthentication =
                serverConf.IsUsingMixedUPGroupsAuthentication();

            ISEIDProvider result;
            switch (workingMode)
            {
                case Codice.CM.Common.SEIDWorkingMode.NameWorkingMode:
                case Codice.CM.Common.SEIDWorkingMode.NameIDWorkingMode:
                    result = new LocalGroupSEIDProvider(workingMode);
                    break;
                case Codice.CM.Common.SEIDWorkingMode.LDAPWorkingMode:
                    ISEIDProvider provider = bUsingMixedAuthentication ?
                        UpProvider.BuildAsAdditionalProvider() : null;

                    result = new LdapSEIDProvider(createPlasticToken, jwtTokenValidator, authTokenV4,
                        ldapTokensV1, new Renew(createPlasticToken), new GetTokenVersionSupportedByClient(), provider);
                    break;
                case Codice.CM.Common.SEIDWorkingMode.ADWorkingMode:
                    result = new ADSEIDProvider(authTokenV4, jwtTokenValidator,
                        createPlasticToken, ldapTokensV1, new GetTokenVersionSupportedByClient(),
                        bUsingMixedAuthentication ? UpProvider.BuildAsAdditionalProvider() : null);
                    break;
                case Codice.CM.Common.SEIDWorkingMode.ManualWorkingMode:
                    ManualGroupProvider groupProvider = ManualGroupProvider.Get();
                    groupProvider.ConfigureTokenSupport(
                        createPlasticToken,
                        jwtTokenValidator,
                        new Renew(createPlasticToken));
                    result = groupProvider;
                    break;
                case Codice.CM.Common.SEIDWorkingMode.UPWorkingMode:
                    result = UpProvider.BuildAsMainProvider(
                        jwtTokenValidator,
                        createPlasticToken,
                        new Renew(createPlasticToken));
                    break;
                // OIDC always gets an additional UpProvider and an optional LDAP fallback; it uses
                // the web admin SSL port when SslPort is set, otherwise the plain web admin port.
                case Codice.CM.Common.SEIDWorkingMode.OIDCWorkingMode:
                    result = OidcProvider.Build(
                        serverConf.GetServerConfigData().OidcSettings,
                        serverConf.SslPort == null ?
                            serverConf.GetWebAdminToolPort() : serverConf.GetWebAdminToolSslPort(),
                        serverConf.SslPort != null,
                        UpProvider.BuildAsAdditionalProvider(),
                        LdapOidcSeidFallback.TryBuild(serverConf),
                        createPlasticToken,
                        jwtTokenValidator,
                        new Renew(createPlasticToken),
                        new System.Net.Http.HttpClient());
                    break;
                case Codice.CM.Common.SEIDWorkingMode.SAMLWorkingMode:
                    result = SamlProvider.Build(
                        serverConf.GetServerConfigData().SamlSettings,
                        new SamlSignOnUrlBuilder(),
                        createPlasticToken,
                        jwtTokenValidator,
                        new System.Net.Http.HttpClient());
                    break;
                    // Any other working mode is a configuration error and stops provider creation.
                    default:
                    throw new CmException("INVALID_WORKING_MODE");
            }

            // Only providers built in the switch are configured here; the cloud and local-only
            // branches have already returned.
            result.ConfigureProvider(serverConf.GetSecurityConfig());
            return result;
        }

        /// <summary>
        /// Local-only servers and a non-positive attempt limit get the unprotected getter;
        /// otherwise attempts are limited per time window, with the configured backoff times per
        /// attempt.
        /// </summary>
        static IGetSeid CreateGetSEID(
            ServerConf serverConf,
            string organization,
            bool bIsLocalServerOnly,
            IActiveAlertChannel activeAlertChannel) 
        {
            if (bIsLocalServerOnly)
                return new RegularGetSeid();

            int maxPerTimeWindow = serverConf.GetMaxAuthenticationAttemptsPerTimeWindow();

            if (maxPerTimeWindow <= 0)
                return new RegularGetSeid();

            TimeSpan timeWindowLength = serverConf.GetAuthenticationProtectionTimeWindowLength();

            TimeSpan[] backoffTimesForAttempt = serverConf.GetBackoffTimesForAuthenticationAttempt();

            // The alert topic is created on the silent alert channel.
            GetSeidTimeProtection timeProtection = new GetSeidTimeProtection(
                organization, 
                maxPerTimeWindow, 
                timeWindowLength, 
                backoffTimesForAttempt,
                SilentActiveAlertChannel.Instance.CreateTopic("Get SEID time protection"));

            return new TimeProtectedGetSeid(organization, timeProtection);
        }

        /// <summary>
        /// The first test entry whose prefix matches the organization name, ignoring case, selects
        /// a test client with that entry's user count; e.g. prefix "test" matches "TestOrg1". With
        /// no match the regular members client is used.
        /// </summary>
        static CloudProvider.IGetOrganizationInfo GetCloudProviderOrganizationsMembersClient(
            string organization,
            List<TestOrganizationUsers> testOrganizationUsers)
        {
            foreach (TestOrganizationUsers test in testOrganizationUsers)
            {
                if (!organization.StartsWith(
                    test.OrganizationNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return new TestOrganizationMembersClient(
                    organization, test.NumUsers);
            }

            return new OrganizationMembersClient();
        }

        /// <summary>
        /// Applies the same prefix rule as the members client, so a test organization gets test
        /// implementations for both.
        /// </summary>
        static CloudProvider.IStoreOrganizationInfo GetStoreOrganizationInfo(
            uint orgId,
            string organization,
            List<TestOrganizationUsers> testOrganizationUsers)
        {
            foreach (TestOrganizationUsers test in testOrganizationUsers)
            {
                if (!organization.StartsWith(
                    test.OrganizationNamePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return new TestStoreOrganizationInfo();
            }

            return new CloudProvider.StoreOrganizationInfo(orgId);
        }

        /// <summary>
        /// Regular users are non-group SEIDs other than the everybody and owner pseudo SEIDs.
        /// </summary>
        static bool IsRegularUser(SEID seid)
        {
            return !seid.IsGroup &&
                !seid.Equals(SEIDConsts.EVERYBODY_SEID) &&
                !seid.Equals(SEIDConsts.OWNER_SEID);
        }

        /// <summary>
        /// Per-organization member cache. mCache holds members either only marked as known or with
        /// their groups loaded; mUnloadedMembers keeps dropped members whose groups had been
        /// loaded, so a later load can tell whether their groups changed. Both dictionaries are
        /// guarded by mCacheLock, and provider calls are made outside it.
        /// </summary>
        class MembersCache
        {
            internal MembersCache()
            {
            }

            /// <summary>
            /// Double-checked: the provider is queried outside the lock so a slow provider does not
            /// block other threads, and the second check stops Dictionary.Add from throwing when
            /// another thread added the SEID meanwhile.
            /// </summary>
            internal void CheckIsKnownMember(
                SEID seid,
                bool bIsLocalOnlyEditionServer,
                ISEIDProvider provider)
            {
                // Local-only editions treat every SEID as known.
                if (bIsLocalOnlyEditionServer)
                    return;

                lock (mCacheLock)
                {
                    if (mCache.ContainsKey(seid))
                        return;
                }

                if (!provider.IsKnownSeid(seid))
                    throw new CmUserUnknownException(seid.Data);

                lock (mCacheLock)
                {
                    if (mCache.ContainsKey(seid))
                        return;

                    mCache.Add(seid, MemberInfo.BuildKnownMember(seid));
                }
            }

            /// <summary>
            /// Loads the member's groups on a miss before testing membership; throws
            /// CmUserUnknownException when the provider does not know the SEID.
            /// </summary>
            internal bool MemberContainsGroup(uint orgId, SEID seid, SEID group,
                bool bIsLocalOnlyEditionServer, ISEIDProvider provider)
            {
                if (bIsLocalOnlyEditionServer)
                    return false;

                return GetMemberInfoWithGroups(orgId, seid, provider).ContainsGroup(group);
            }

            internal List<SEID> GetMembersGroups(uint orgId, SEID seid, bool bIsLocalOnlyEditionServer, ISEIDProvider provider)
            {
                if (bIsLocalOnlyEditionServer)
                    return new List<SEID>(0);

                return GetMemberInfoWithGroups(orgId, seid, provider).GetGroupsClone();
            }

            /// <summary>
            /// Adds a new known entry, leaves an entry equal including its password untouched, and
            /// otherwise replaces both key and value with the updated user.
            /// </summary>
            internal void SetKnownUser(SEID user)
            {
                lock (mCacheLock)
                {
                    MemberInfo old;
                    if (!mCache.TryGetValue(user, out old))
                    {
                        mCache.Add(user,
                            MemberInfo.BuildKnownMember(user));
                        return;
                    }

                    if (user.EqualsWithPassword(old))
                        return;

                    UpdateKeyAndValueFromCache(
                        MemberInfo.UpdateUser(user, old),
                        mCache);
                }
            }

            /// <summary>
            /// Works in three phases: snapshot the cached members under the lock, reload each from
            /// the provider without it, then merge under the lock. lastRefreshUtcDate is taken
            /// before reloading so entries loaded while the reload ran are recognised as newer.
            /// </summary>
            internal void Refresh(uint orgId, ISEIDProvider provider, CancellationToken cancellationToken)
            {
                DateTime lastRefreshUtcDate = DateTime.UtcNow;

                int refreshStartTime = Environment.TickCount;

                List<MemberInfo> knownUsers;
                lock (mCacheLock)
                {
                    knownUsers = new List<MemberInfo>(mCache.Values);
                }

                List<MemberInfo> usersInfo = new List<MemberInfo>(knownUsers.Count);
                List<SEID> unknownUsers = new List<SEID>();

                // Cancellation inside the loop returns before merging, so a cancelled refresh
                // leaves the cache as it was.
                foreach (MemberInfo user in knownUsers)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    if (TryReloadMemberInfoFromProvider(user.Seid, provider, out MemberInfo userInfo))
                        usersInfo.Add(userInfo);
                    else
                        unknownUsers.Add(user.Seid);
                }

                // The logged count is every member attempted, including those that failed to
                // reload.
                mLog.InfoFormat(
                    "Reload reloaded {0} users in {1} ms",
                    knownUsers.Count,
                    Environment.TickCount - refreshStartTime);

                if (cancellationToken.IsCancellationRequested)
                    return;

                bool cacheChanged = false;
                lock (mCacheLock)
                {
                    cacheChanged = RefreshMembersFromCacheAndUnloaded(
                        usersInfo, unknownUsers, lastRefreshUtcDate);
                }

                // When some member's groups changed, the organization's cached permissions are
                // cleared and its trees' last security modification time is updated.
                if (!cacheChanged)
                    return;

                PermissionCache.Get(orgId).Clear();
                LastTreesSecurityModifiedTime.UpdateForOrganization(
                    orgId, SystemDateTime.GetFullTimestamp());
            }

            /// <summary>
            /// Reloads one member. A member the provider no longer returns is removed, and is kept
            /// in mUnloadedMembers only if its groups had been loaded.
            /// </summary>
            internal void ReloadUser(uint orgId, ISEIDProvider provider, SEID seid)
            {
                if (!TryReloadMemberInfoFromProvider(seid, provider, out MemberInfo userInfo))
                {
                    lock (mCacheLock)
                    {
                        if (!mCache.TryGetValue(seid, out MemberInfo result))
                            return;

                        mCache.Remove(seid);
                        // A member only marked as known has no groups to compare against later, so
                        // it is simply dropped.
                        if (!result.AreGroupsInitialized)
                            return;

                        mUnloadedMembers[result.Seid] = result;
                    }
                    return;
                }

                // cacheChanged is set when previously loaded groups, from the cache or the
                // unloaded set, differ from the new ones; a cached entry without loaded groups
                // never counts as a change.
                bool cacheChanged = false;
                lock (mCacheLock)
                {
                    if (mCache.TryGetValue(seid, out MemberInfo memberFromCache))
                    {
                        mCache.Remove(seid);

                        cacheChanged = memberFromCache.AreGroupsInitialized &&
                            !memberFromCache.HasSameGroups(userInfo);
                    }

                    if (mUnloadedMembers.TryGetValue(seid, out MemberInfo unloadedMember))
                    {
                        mUnloadedMembers.Remove(seid);
                        cacheChanged |= !unloadedMember.HasSameGroups(userInfo);
                    }

                    // The fresh entry with groups replaces any cached one, and any unloaded copy
                    // is already gone.
                    mCache[userInfo.Seid] = userInfo;
                }

                if (!cacheChanged)
                    return;

                PermissionCache.Get(orgId).Clear();
                LastTreesSecurityModifiedTime.UpdateForOrganization(
                    orgId, SystemDateTime.GetFullTimestamp());
            }

            /// <summary>
            /// Returns a member with groups, loading from the provider outside the lock when the
            /// SEID is missing or only marked as known. Throws CmUserUnknownException when the
            /// provider does not know the SEID.
            /// </summary>
            MemberInfo GetMemberInfoWithGroups(uint orgId, SEID seid, ISEIDProvider provider)
            {
                MemberInfo memberInfo;
                lock (mCacheLock)
                {
                    if (mCache.TryGetValue(seid, out memberInfo)
                        && memberInfo.AreGroupsInitialized)
                        return memberInfo;
                }

                long createStart = Environment.TickCount;

                mLog.DebugFormat(
                    "SEID {0} not found. Going to obtain it", seid.Data);

                memberInfo = GetMemberInfoWithGroupsFromProvider(seid, provider);

                mLog.DebugFormat(
                    "SEID {0} created in {1} ms",
                    seid.Data,
                    Environment.TickCount - createStart);

                if (memberInfo == null)
                    throw new CmUserUnknownException(seid.Data);

                // The new entry overwrites whatever another thread stored meanwhile. Permissions
                // are invalidated after leaving the lock only when an unloaded copy existed with
                // different groups.
                lock (mCacheLock)
                {
                    mCache[seid] = memberInfo;

                    if (!mUnloadedMembers.TryGetValue(
                        memberInfo.Seid, out MemberInfo oldMemberInfo))
                        return memberInfo;

                    mUnloadedMembers.Remove(memberInfo.Seid);
                    if (memberInfo.HasSameGroups(oldMemberInfo))
                        return memberInfo;
                }

                PermissionCache.Get(orgId).Clear();
                LastTreesSecurityModifiedTime.UpdateForOrganization(
                    orgId, SystemDateTime.GetFullTimestamp());

                return memberInfo;
            }

            /// <summary>
            /// Merges reloaded members into the cache and expects mCacheLock to be held. Returns
            /// true when a member whose earlier groups were known now has different ones.
            /// </summary>
            bool RefreshMembersFromCacheAndUnloaded(
                List<MemberInfo> usersInfo,
                List<SEID> unknownUsers,
                DateTime lastRefreshUtcDate)
            {
                bool bCacheChanged = false;

                foreach (MemberInfo refreshedUserInfo in usersInfo)
                {
                    // A member removed from the cache during the reload gets the fresh info stored
                    // and compared with any unloaded copy.
                    if (!mCache.TryGetValue(refreshedUserInfo.Seid, out MemberInfo cacheUserInfo))
                    {
                        mCache[refreshedUserInfo.Seid] = refreshedUserInfo;

                        if (!mUnloadedMembers.TryGetValue(refreshedUserInfo.Seid, out MemberInfo unloadedUserInfo))
                            continue;

                        mUnloadedMembers.Remove(refreshedUserInfo.Seid);
                        bCacheChanged |= !refreshedUserInfo.HasSameGroups(unloadedUserInfo);
                        continue;
                    }

                    // Entries only marked as known have no groups to compare, so they are replaced
                    // without counting as a change unless an unloaded copy differs.
                    if (!cacheUserInfo.AreGroupsInitialized)
                    {
                        UpdateKeyAndValueFromCache(MemberInfo.UpdateUser(cacheUserInfo.Seid, refreshedUserInfo), mCache);

                        if (!mUnloadedMembers.TryGetValue(refreshedUserInfo.Seid, out MemberInfo unloadedUserInfo))
                            continue;

                        mUnloadedMembers.Remove(refreshedUserInfo.Seid);
                        bCacheChanged |= !refreshedUserInfo.HasSameGroups(unloadedUserInfo);
                        continue;
                    }

                    // Groups loaded after the refresh started are newer than this reload's result
                    // and win; e.g. refresh starts at time T and a call loads groups at T plus 5
                    // seconds, so that entry is kept.
                    if (cacheUserInfo.UtcGroupsDate > lastRefreshUtcDate)
                        continue;

                    if (refreshedUserInfo.HasSameGroups(cacheUserInfo))
                        continue;

                    bCacheChanged = true;

                    UpdateKeyAndValueFromCache(MemberInfo.UpdateUser(cacheUserInfo.Seid, refreshedUserInfo), mCache);
                }

                // Members the provider failed on are dropped unless reloaded after the refresh
                // began; those with loaded groups move to mUnloadedMembers for comparison on their
                // next load.
                foreach (SEID unknownUser in unknownUsers)
                {
                    if (!mCache.TryGetValue(unknownUser, out MemberInfo unknownMemberInfo))
                        continue;

                    if (unknownMemberInfo.UtcGroupsDate > lastRefreshUtcDate)
                        continue;

                    mCache.Remove(unknownUser);

                    if (!unknownMemberInfo.AreGroupsInitialized)
                        continue;

                    mUnloadedMembers[unknownMemberInfo.Seid] = unknownMemberInfo;
                }

                return bCacheChanged;
            }

            /// <summary>
            /// Never throws: expired tokens and invalid credentials are logged at debug level,
            /// other errors at error level with the stack trace, and each gives false. A SEID the
            /// provider does not know also gives false.
            /// </summary>
            static bool TryReloadMemberInfoFromProvider(
                SEID seid,
                ISEIDProvider provider,
                out MemberInfo result)
            {
                result = null;

                try
                {
                    result = GetMemberInfoWithGroupsFromProvider(seid, provider);
                    return result != null;
                }
                catch (CmTokenExpiredException)
                {
                    mLog.DebugFormat(
                        "The info for user '{0}' cannot be updated because the user " +
                        "credentials are expired. The info has been cleaned up from the " +
                        "cache and will be calculated again on the next call from the user.",
                        seid.Data);

                    return false;
                }
                catch (CmInvalidCredentialsException ex)
                {
                    mLog.DebugFormat(
                        "The info for user '{0}' cannot be updated because the user " +
                        "credentials are no longer valid. The info has been cleaned " +
                        "up from the cache and will be calculated again on the next " +
                        "call from the user. Error: {1}",
                        seid.Data,
                        ex.Message);

                    return false;
                }
                catch (Exception ex)
                {
                    mLog.ErrorFormat(
                        "The user info '{0}' cannot be reloaded due to the following error. " +
                        "The info has been cleaned up from the cache and will be calculated again on the " +
                        "next call from the user. Error: {1}{2}{3}",
                        seid.Data,
                        ex.Message,
                        Environment.NewLine,
                        ex.StackTrace);

                    return false;
                }
            }

            /// <summary>
            /// Null when the provider does not know the SEID; a null group list from the provider
            /// becomes an empty list.
            /// </summary>
            static MemberInfo GetMemberInfoWithGroupsFromProvider(SEID seid, ISEIDProvider provider)
            {
                if (!provider.IsKnownSeid(seid))
                    return null;

                IList<SEID> groups = provider.GetSEIDGroups(seid);
                if (groups == null)
                    groups = new List<SEID>(0);

                return MemberInfo.BuildMemberWithGroups(seid, groups);
            }

            /// <summary>
            /// Removing first makes the given SEID instance the stored key; assigning through the
            /// indexer alone would keep the old key object and replace only the value.
            /// </summary>
            static void UpdateKeyAndValueFromCache(
                MemberInfo member, Dictionary<SEID, MemberInfo> cache)
            {
                cache.Remove(member.Seid);
                cache[member.Seid] = member;
            }

            /// <summary>
            /// Members keyed by SEID, each either only marked as known or with its groups loaded.
            /// </summary>
            Dictionary<SEID, MemberInfo> mCache = new Dictionary<SEID, MemberInfo>();
            /// <summary>
            /// Dropped members whose groups had been loaded, held until the member is loaded again.
            /// </summary>
            Dictionary<SEID, MemberInfo> mUnloadedMembers = new Dictionary<SEID, MemberInfo>();
            /// <summary>
            /// Guards both dictionaries.
            /// </summary>
            object mCacheLock = new object();
        }

        /// <summary>
        /// Adapter through which the cloud provider asks this loader's cache to refresh all users
        /// or to reload one.
        /// </summary>
        class UpdateSecurityInfo : CloudProvider.IUpdateSecurityInfo
        {
            internal UpdateSecurityInfo(
                uint orgId,
                MembersCache membersCache)
            {
                mOrgId = orgId;
                mMembersCache = membersCache;
            }

            /// <summary>
            /// Full refresh with CancellationToken.None, so it is never cancelled.
            /// </summary>
            void CloudProvider.IUpdateSecurityInfo.ForAllUsers(ISEIDProvider seidProvider)
            {
                mMembersCache.Refresh(mOrgId, seidProvider, CancellationToken.None);
            }

            /// <summary>
            /// The user name is wrapped as a non-group SEID before reloading.
            /// </summary>
            void CloudProvider.IUpdateSecurityInfo.ForUser(string user, ISEIDProvider seidProvider)
            {
                mMembersCache.ReloadUser(mOrgId, seidProvider, new SEID(user, false));
            }

            readonly uint mOrgId;
            readonly MembersCache mMembersCache;
        }

        /// <summary>
        /// Static so the nested MembersCache logs through the same Security logger.
        /// </summary>
        static readonly ILog mLog = LogManager.GetLogger("Security");
        /// <summary>
        /// Assigned by InitializeProvider and null before that.
        /// </summary>
        ISEIDProvider mProvider;
        IGetSeid mGetSeid;
        readonly uint mOrgId;
        readonly string mOrganization;
        readonly InactiveSeidChecker mInactiveSeidChecker;
        readonly MembersCache mMembersCache = new MembersCache();
        readonly bool mIsLocalOnlyEditionServer;
        /// <summary>
        /// Volatile because InitializeProvider and the scheduled Execute write it and later runs
        /// read it.
        /// </summary>
        volatile int mReloadFrequency;
    }
}
