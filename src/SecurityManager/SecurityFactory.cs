/*
 * Holds process-wide security state: a bundle per organization id, containing User, Owner, a
 * permission checker, PermissionChanger and Inheritance, plus token helpers and owner resolvers
 * registered at startup. Public accessors turn an organization id or name into both forms.
 * GetOrganizationInfo then returns the stored bundle, building it under mSyncLock when it is
 * missing and rebuilding it when the configured SEID working mode no longer matches the
 * initialized User. After each lookup, User.Initialize is called with the current token fields.
 * SetFloatingLicenseControl and SetAsLocalOnlyServerEdition affect only bundles built after they
 * run. Shutdown and CleanOrganizationInfo stop Users and drop their bundles.
 */
using System;
using System.Collections.Generic;

using PlasticPipe.Server;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.Server;
using Codice.LogWrapper;
using SecurityManager.License;
using SecurityManager.Tokens;
using static SecurityManager.Tokens.PersonalAccessToken;

namespace SecurityManager
{
    public static class SecurityFactory
    {
        /// <summary>
        /// The three Register methods set properties on the shared mOwnerResolvers instance.
        /// BuildOrganizationInfo hands that instance to each new Owner, and ResetForTesting
        /// replaces it.
        /// </summary>
        public static void RegisterGetRepositoryOwner(Owner.IGetRepositoryOwner repOwner)
        {
            mOwnerResolvers.RepositoryOwner = repOwner;
        }

        public static void RegisterGetTriggerOwner(Owner.IGetTriggerOwner repTriggerOwner)
        {
            mOwnerResolvers.TriggerOwner = repTriggerOwner;
        }

        public static void RegisterGetRepObjectOwner(Owner.IGetRepObjectOwner repObjectOwner)
        {
            mOwnerResolvers.RepObjectOwner = repObjectOwner;
        }

        public static void SetActiveAlertChannel(IActiveAlertChannel channel)
        {
            mActiveAlertChannel = channel;
        }

        /// <summary>
        /// The organization is resolved by name, which may build its bundle, before the user loader
        /// issues the SEID.
        /// </summary>
        public static SEID CreateTokenForInternalManagementCall(
            string userName, string organization, TimeSpan expiration)
        {
            return GetUser(organization).UserInfoLoader.GetSEIDForInternalCall(userName, expiration);
        }

        /// <summary>
        /// Creates one SecuredObjectCreator lazily, shared by all organizations. Doing this under
        /// the lock means concurrent first calls get the same instance.
        /// </summary>
        public static ISecuredObjectCreator GetObjectCreator()
        {
            lock (mSyncLock)
            {
                if (mObjCreator == null)
                    mObjCreator = new SecuredObjectCreator();

                return mObjCreator;
            }
        }

        /// <summary>
        /// GetCheckPermission, GetICheckSOTPermission and GetICheckSOTPermissionForTesting all
        /// return the same per-organization checker object.
        /// </summary>
        public static ICheckPermission GetCheckPermission(uint orgId)
        {
            return GetOrganizationInfoFromId(orgId).CheckPermission;
        }

        internal static ICheckSOTPermission GetICheckSOTPermission(uint orgId)
        {
            return GetOrganizationInfoFromId(orgId).CheckPermission;
        }

        public static ICheckSOTPermission GetICheckSOTPermissionForTesting(uint orgId)
        {
            return GetOrganizationInfoFromId(orgId).CheckPermission;
        }

        /// <summary>
        /// Each call builds a new Create, using the configured token lifespan, the current
        /// validator, and the organization's User.
        /// </summary>
        public static ICreate GetCreatePersonalAccessToken(uint orgId)
        {
            ServerConf serverConf = ServerConf.Get();
            return new Create(
                serverConf.GetAccessTokenLifespan(),
                mJwtTokenValidator,
                GetUser(orgId));
        }

        public static IReveal GetRevealPersonalAccessToken()
        {
            return new Reveal(mJwtTokenValidator, mCreatePlasticToken);
        }

        public static IAllowList GetPersonalAccessTokenAllowList()
        {
            return new AllowList();
        }

        /// <summary>
        /// A null SEID is rejected with an empty user name before any organization lookup happens.
        /// </summary>
        public static void CheckUserCanLogin(uint orgId, SEID user, PlasticMethodCall methodCall)
        {
            if (user == null)
                throw new CmUserUnknownException(string.Empty);

            GetOrganizationInfoFromId(orgId).User.CheckUserCanLogin(user, methodCall);
        }

        /// <summary>
        /// Returns null for an empty token, for a missing validator, for an untrusted payload, or
        /// when no token comes back. JsonWebToken.ValidTo is DateTime.MinValue when there is no
        /// expiry claim, so that case also yields null.
        /// </summary>
        internal static DateTime? GetTokenExpirationDate(string token)
        {
            if (string.IsNullOrEmpty(token) || mJwtTokenValidator == null)
                return null;

            Microsoft.IdentityModel.JsonWebTokens.JsonWebToken jwtToken;
            var result = mJwtTokenValidator.Validate(token, out jwtToken);

            // Whether the payload can be trusted is decided from the validation result, not from
            // an exception.
            if (!JwtTokenValidator.CanPayloadBeTrusted(result))
                return null;

            if (jwtToken == null)
                return null;

            if (jwtToken.ValidTo != DateTime.MinValue)
                return jwtToken.ValidTo;

            return null;
        }

        /// <summary>
        /// The web admin's checks read the session tokens that CreatePlasticToken issues through
        /// JwtAuth, which shares its key. Without token authentication nothing is a token.
        /// </summary>
        public static bool IsAuthToken(string password)
        {
            return mJwtAuth != null && mJwtAuth.IsToken(password);
        }

        /// <summary>
        /// Unlike IsAuthToken, this method and TryValidateUserTokenNoSeid use mJwtAuth without a
        /// null check. They therefore need SetTokenImplementations to have supplied it.
        /// </summary>
        public static TokenValidationResult ValidateUserToken(SEID seid, out JwtAuth.Token token)
        {
            return mJwtAuth.TryValidateSeid(seid, out token);
        }

        public static TokenValidationResult TryValidateUserTokenNoSeid(
            string token, out JwtAuth.Token jwtToken)
        {
            return mJwtAuth.TryValidateStringToken(token, out jwtToken);
        }

        internal static JwtTokenValidator GetJwtTokenValidator()
        {
            return mJwtTokenValidator;
        }

        public static User GetUser(string organization)
        {
            return GetOrganizationInfoFromName(organization).User;
        }

        public static User GetUser(uint orgId)
        {
            return GetOrganizationInfoFromId(orgId).User;
        }

        public static INameFromSeid GetNameFromSeid(uint orgId)
        {
            return GetUser(orgId);
        }

        public static SEID GetSeidFromName(uint orgId, string name, bool bIsGroup)
        {
            return GetUser(orgId).GetSEIDFromName(name, bIsGroup);
        }

        public static bool CheckConnection(uint orgId, SEID seid, PlasticMethodCall methodCall)
        {
            return GetUser(orgId).CheckConnection(seid, methodCall);
        }

        public static SEIDWorkingMode GetWorkingMode(uint orgId)
        {
            return GetUser(orgId).GetWorkingMode();
        }

        public static bool IsAdministrator(uint orgId, SEID seid)
        {
            // The organization id is passed to the User as well as used to select it.
            return GetUser(orgId).IsAdministrator(orgId, seid);
        }

        public static bool IsUserContainedOn(uint orgId, SEID user, SEID seid)
        {
            return GetUser(orgId).IsUserContainedOn(user, seid);
        }

        public static SEID GetRepositoryServerOwner(uint orgId, System.Guid trId)
        {
            // The repository server is identified by a fresh SOTRepositoryServer with
            // ObjectType.Unknown.
            return GetOwner(orgId).GetOwner(orgId, new SOTRepositoryServer(), ObjectType.Unknown, trId);
        }

        public static void SetRepositoryServerOwner(
            uint orgId, SEID seid, SEID user, string clientMachine)
        {
            GetOwner(orgId).SetOwner(orgId, new SOTRepositoryServer(), seid, user, clientMachine);

            // After the owner changes, the organization's last-tree-security-modified time is set
            // to the current full timestamp.
            LastTreesSecurityModifiedTime.UpdateForOrganization(orgId, SystemDateTime.GetFullTimestamp());
        }

        /// <summary>
        /// The bundle is removed under the lock, but User.Stop runs after the lock is released. An
        /// unknown id returns silently with no log. The next access to the organization builds a
        /// new bundle.
        /// </summary>
        public static void CleanOrganizationInfo(uint orgId)
        {
            OrganizationSecurityInfo orgInfo;

            lock (mSyncLock)
            {
                if (!mOrganizationsInfo.TryGetValue(orgId, out orgInfo))
                    return;

                mOrganizationsInfo.Remove(orgId);
            }

            orgInfo.User.Stop();

            mLog.InfoFormat("Organization '{0}' cleaned.", orgId);
        }

        public static ISEIDProvider GetAuthProvider(string organization)
        {
            // GetOrganizationInfo takes mSyncLock again on the same thread. C# locks are
            // reentrant, so this nested acquisition does not block.
            lock (mSyncLock)
            {
                return GetOrganizationInfoFromName(organization).User.UserInfoLoader.SEIDProvider;
            }
        }

        /// <summary>
        /// All five fields are volatile, so threads that read them afterwards see the new objects.
        /// Bundles already built keep working, because User.Initialize receives these values on
        /// every lookup.
        /// </summary>
        internal static void SetTokenImplementations(
            CreatePlasticToken createPlasticToken,
            JwtTokenValidator jwtTokenValidator,
            AuthTokenV4 authTokenV4,
            LdapTokensV1 ldapTokensV1,
            JwtAuth jwtAuth)
        {
            mJwtAuth = jwtAuth;
            mAuthTokenV4 = authTokenV4;
            mCreatePlasticToken = createPlasticToken;
            mJwtTokenValidator = jwtTokenValidator;
            mLdapTokensV1 = ldapTokensV1;
        }

        internal static bool TryAuthenticateFromToken(
            uint orgId, string token, out SEID seid)
        {
            return GetUser(orgId).TryAuthenticateFromToken(token, out seid);
        }

        internal static bool TryAuthenticateFromUserAndPassword(
            uint orgId, string user, string password, out SEID seid)
        {
            return GetUser(orgId).TryAuthenticateFromUserAndPassword(user, password, out seid);
        }

        internal static TokenValidationResult ValidateCredentials(
            uint orgId, SEID seid, bool bAllowInactiveAdministrator)
        {
            return GetUser(orgId).ValidateCredentials(
                orgId, seid, bAllowInactiveAdministrator);
        }

        internal static Owner GetOwner(uint orgId)
        {
            return GetOrganizationInfoFromId(orgId).Owner;
        }

        internal static PermissionChanger GetPermissionChanger(uint orgId)
        {
            return GetOrganizationInfoFromId(orgId).PermissionChanger;
        }

        internal static Inheritance GetInheritance(uint orgId)
        {
            return GetOrganizationInfoFromId(orgId).Inheritance;
        }

        /// <summary>
        /// Every User is stopped while the lock is held, the map is emptied, and the elapsed
        /// milliseconds are logged.
        /// </summary>
        internal static void Shutdown()
        {
            int iStart = System.Environment.TickCount;
            lock (mSyncLock)
            {
                foreach (OrganizationSecurityInfo orgInfo in mOrganizationsInfo.Values)
                {
                    orgInfo.User.Stop();
                }
                mOrganizationsInfo.Clear();
            }

            mLog.InfoFormat("SecurityFactory shutdown {0} ms",
                System.Environment.TickCount - iStart);
        }

        internal static void SetFloatingLicenseControl(FloatingLicenseControl c)
        {
            mFloatingLicenseControl = c;
        }

        internal static void SetAsLocalOnlyServerEdition()
        {
            mIsLocalOnlyEditionServer = true;
        }

        /// <summary>
        /// Example: a User initialized under one working mode, after the server configuration
        /// switches to another, is stopped and removed here, and a new bundle is built in the same
        /// locked block. A bundle whose User is not yet initialized skips the mode check and is
        /// reused as is. Initialize runs outside the lock on every lookup, with the token fields as
        /// they are at that moment.
        /// </summary>
        static OrganizationSecurityInfo GetOrganizationInfo(uint orgId, string organization)
        {
            ServerConf serverConf = ServerConf.Get();

            OrganizationSecurityInfo orgInfo;
            lock (mSyncLock)
            {
                if (mOrganizationsInfo.TryGetValue(orgId, out orgInfo) &&
                    orgInfo.User.IsInitialized)
                {
                    if (orgInfo.User.GetWorkingMode() != serverConf.GetSEIDWorkingMode())
                    {
                        mLog.InfoFormat("Auth mode changed from [{0}] to [{1}]. Reloading",
                            orgInfo.User.GetWorkingMode(), serverConf.GetSEIDWorkingMode());
                        orgInfo.User.Stop();
                        mOrganizationsInfo.Remove(orgId);
                        orgInfo = null;
                    }
                }

                if (orgInfo == null)
                {
                    orgInfo = BuildOrganizationInfo(organization);
                    mOrganizationsInfo[orgId] = orgInfo;
                }
            }

            orgInfo.User.Initialize(
                serverConf,
                mAuthTokenV4,
                mCreatePlasticToken,
                mJwtTokenValidator,
                mLdapTokensV1,
                mActiveAlertChannel);

            return orgInfo;
        }

        static OrganizationSecurityInfo GetOrganizationInfoFromName(string organization)
        {
            IGetOrganizationId organizationIdProvider = Organizations.GetIfConfigured();
            uint orgId = Organizations.GetOrganizationIdFromName(organizationIdProvider, organization);
            // The id has already been computed; only the name is blanked. A warning is logged when
            // a name arrives but organizations are not configured.
            if (organizationIdProvider == null &&
                !string.IsNullOrEmpty(organization))
            {
                mLog.WarnFormat(
                    "Call with organization '{0}' on a server without organizations support",
                    organization);
                organization = string.Empty;
            }

            return GetOrganizationInfo(orgId, organization);
        }

        static OrganizationSecurityInfo GetOrganizationInfoFromId(uint orgId)
        {
            IGetOrganizationName organizationNameProvider = Organizations.GetIfConfigured();
            string organization = Organizations.GetOrganizationNameFromId(organizationNameProvider, orgId);
            // Example: orgId 5 on a server without organization support is logged and looked up as
            // 0. This means every such call shares one bundle.
            if (organizationNameProvider == null &&
                orgId != 0)
            {
                mLog.WarnFormat(
                    "Call with organization ID '{0}' on a server without organizations support",
                    orgId);
                orgId = 0;
            }

            return GetOrganizationInfo(orgId, organization);
        }

        static OrganizationSecurityInfo BuildOrganizationInfo(string organization)
        {
            OrganizationSecurityInfo orgInfo = new OrganizationSecurityInfo();
            // A registered floating license control selects the floating checker. Otherwise the
            // fixed-license path calls UserCreationControl.InitForFixedLicense each time a bundle
            // is built.
            if (mFloatingLicenseControl != null)
            {
                orgInfo.User = new User(organization,
                    new FloatingLicenseInactiveSeidChecker(mFloatingLicenseControl),
                    mIsLocalOnlyEditionServer);
            }
            else
            {
                UserCreationControl.InitForFixedLicense();
                orgInfo.User = new User(organization,
                    new InactiveSeidChecker(SeidActivatorFactory.Get()),
                    mIsLocalOnlyEditionServer);
            }
            // Construction order matters: Owner needs the User, and CheckPermissionFacade needs
            // both the User and the Owner.
            orgInfo.Owner = new Owner(orgInfo.User, mOwnerResolvers);
            orgInfo.CheckPermission = new CheckPermissionFacade(orgInfo.User, orgInfo.Owner);
            orgInfo.PermissionChanger = new PermissionChanger(orgInfo.User);
            orgInfo.Inheritance = new Inheritance();

            return orgInfo;
        }

        /// <summary>
        /// Installs a bundle for tests, using a local test configuration in manual working mode,
        /// null token helpers and a silent alert channel. A null checkPermission falls back to the
        /// usual facade. The bundle is stored without taking mSyncLock.
        /// </summary>
        public static void SetUnitTestConfig(
            string organization, ISeidActivator seidActivator, ICheckSOTPermission checkPermission)
        {
            ServerConf serverConf = new ServerConf();
            serverConf.InitForTesting();
            serverConf.SetWorkingModeForTesting(SEIDWorkingMode.ManualWorkingMode);

            UnitTestCleanUp();
            OrganizationSecurityInfo orgInfo = new OrganizationSecurityInfo();

            ISeidActivator activator = seidActivator ?? SeidActivatorFactory.Get();
            orgInfo.User = new User(organization,
                new InactiveSeidChecker(activator),
                mIsLocalOnlyEditionServer);
            orgInfo.User.Initialize(serverConf,
                null,
                null,
                null,
                null,
                SilentActiveAlertChannel.Instance);
            orgInfo.Owner = new Owner(orgInfo.User, mOwnerResolvers);
            orgInfo.CheckPermission = checkPermission ?? new CheckPermissionFacade(orgInfo.User, orgInfo.Owner);
            orgInfo.PermissionChanger = new PermissionChanger(orgInfo.User);
            orgInfo.Inheritance = new Inheritance();

            uint orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);
            mOrganizationsInfo[orgId] = orgInfo;
        }

        /// <summary>
        /// Clears the ACL test state and the map without the lock and without stopping any User.
        /// </summary>
        public static void UnitTestCleanUp()
        {
            AclStore.Get().ClearForTesting();
            mOrganizationsInfo.Clear();
        }

        /// <summary>
        /// Users are stopped and the map cleared under the lock. Static fields are then reset
        /// outside it; mFloatingLicenseControl is left as it was.
        /// </summary>
        internal static void ResetForTesting()
        {
            lock (mSyncLock)
            {
                foreach (OrganizationSecurityInfo orgInfo in mOrganizationsInfo.Values)
                {
                    orgInfo.User.Stop();
                }
                mOrganizationsInfo.Clear();
            }

            mOwnerResolvers = new Owner.Resolvers();
            mObjCreator = null;
            mAuthTokenV4 = null;
            mCreatePlasticToken = null;
            mJwtTokenValidator = null;
            mLdapTokensV1 = null;
            mJwtAuth = null;
            mActiveAlertChannel = null;
            mIsLocalOnlyEditionServer = false;
        }

        /// <summary>
        /// One organization's security objects, built together and shared by every caller that
        /// resolves to that organization id.
        /// </summary>
        class OrganizationSecurityInfo
        {
            internal ICheckSOTPermission CheckPermission;
            internal User User;
            internal Owner Owner;
            internal Inheritance Inheritance;
            internal PermissionChanger PermissionChanger;
        }

        static Owner.Resolvers mOwnerResolvers = new Owner.Resolvers();

        /// <summary>
        /// Keyed by organization id. Reads and writes take mSyncLock, except in SetUnitTestConfig
        /// and UnitTestCleanUp.
        /// </summary>
        static Dictionary<uint, OrganizationSecurityInfo> mOrganizationsInfo =
            new Dictionary<uint, OrganizationSecurityInfo>();

        static object mSyncLock = new object();

        static volatile bool mIsLocalOnlyEditionServer = false;

        static ISecuredObjectCreator mObjCreator;
        static volatile AuthTokenV4 mAuthTokenV4;
        static volatile CreatePlasticToken mCreatePlasticToken;
        static volatile JwtTokenValidator mJwtTokenValidator;
        static volatile LdapTokensV1 mLdapTokensV1;
        static volatile JwtAuth mJwtAuth;

        static volatile IActiveAlertChannel mActiveAlertChannel;

        /// <summary>
        /// When non-null, BuildOrganizationInfo gives new Users a floating-license inactive-SEID
        /// checker.
        /// </summary>
        static FloatingLicenseControl mFloatingLicenseControl;

        static readonly ILog mLog = LogManager.GetLogger("Security");
    }
}
