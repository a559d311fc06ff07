/*
 * Runs the per-call gatekeeping for Plastic protocol requests before the method itself executes.
 * RunPlasticProto sorts the method into one of four groups: no checks at all, only a
 * client-version check, version and organization checks, or full authentication. Full
 * authentication checks that the client's working mode is compatible with the server's, then
 * validates the user's credentials for the organization. The return value tells the caller whether
 * full authentication ran; failures are reported by throwing. The server build number is read
 * once, in the constructor, from the assembly version.
 */
using System;

using Codice.LogWrapper;

using Codice.CM.Common;
using Codice.CM.Server;
using SecurityManager.Tokens;

namespace SecurityManager
{
    public sealed class AuthPerCall
    {
        #region Construction

        /// <summary>
        /// A local-only edition server skips the working-mode comparison in CheckWorkingMode.
        /// </summary>
        public AuthPerCall(bool isLocalOnlyEditionServer)
        {
            mIsLocalOnlyEditionServer = isLocalOnlyEditionServer;

            //NOTE: version is MAJOR.MINOR.BUILD.REVISION
            Version version = typeof(TransactionInterceptor).Assembly.GetName().Version;
            // MinorRevision is the low 16 bits of the revision, so 11.0.16.7000 gives 7000. A
            // missing version gives -1.
            mServerBuildNumber = version == null ? (short) -1 : version.MinorRevision;
        }

        #endregion

        #region IAuthenticationPerCall Members

        /// <summary>
        /// Returns false when the call is let through without authentication and true after the
        /// credentials have been validated. Every rejection is thrown as an exception.
        /// </summary>
        public bool RunPlasticProto(
            string organization,
            Credentials credentials,
            PlasticPipe.PlasticProtocol.Messages.PlasticMethods method,
            PlasticPipe.Server.PlasticMethodCall methodCall,
            short clientBuildNumber)
        {
            if (PlasticProtoMethod.NoChecks(method))
                return false;

            if (PlasticProtoMethod.JustCheckCompatibility(method))
            {
                CheckClientVersionCompatibility(clientBuildNumber, mServerBuildNumber);

                return false;
            }

            // The calling user is attached to the call before the later checks, so it is set even
            // if one of them throws.
            if (methodCall != null && credentials != null)
                methodCall.SetCurrentUserFromSeid(credentials.User);

            CheckClientVersionCompatibility(clientBuildNumber, mServerBuildNumber);

            CheckCloudOrganizationIsEnabled(organization);

            // These methods still pass the version and organization checks but skip credential
            // validation.
            if (PlasticProtoMethod.DontCheckAuth(method))
                return false;

            CheckAuthentication(
                organization,
                credentials,
                PlasticProtoMethod.AllowInactiveAdminstrator(method));

            return true;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The working mode is compared before the credentials are validated.
        /// </summary>
        void CheckAuthentication(
            string organization,
            Credentials credentials,
            bool bAllowInactiveAdministrator)
        {
            CheckWorkingMode(credentials, mIsLocalOnlyEditionServer);
            CheckCredentials(
                organization,
                credentials.User,
                bAllowInactiveAdministrator);
        }

        /// <summary>
        /// Maps each validation result to a specific exception. Expired tokens and unreadable
        /// tokens with an empty password get their own messages; every other non-Ok result is
        /// reported as an invalid password.
        /// </summary>
        static void CheckCredentials(
            string organization,
            SEID callingUser,
            bool bAllowInactiveAdministrator)
        {
            if (callingUser == null ||
                string.IsNullOrEmpty(callingUser.Data))
            {
                mLog.Warn("Empty user received");

                throw new CmUserUnknownException(string.Empty);
            }

            // The organization name is turned into an id because credential validation is done per
            // organization id.
            UInt32 orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(), organization);

            TokenValidationResult tokenValidation =
                SecurityFactory.ValidateCredentials(
                    orgId, callingUser, bAllowInactiveAdministrator);

            if (tokenValidation == TokenValidationResult.Ok)
                return;

            if (tokenValidation == TokenValidationResult.Expired)
                throw new CmTokenExpiredException(callingUser.Data);

            // An unreadable token with no password yields a message asking the user to enter
            // credentials again, instead of an invalid-password error.
            if (tokenValidation == TokenValidationResult.UnknownFormat &&
                string.IsNullOrEmpty(callingUser.Password))
            {
                mLog.Warn("User with empty credentials received");

                throw new CmUserUnknownException(
                    GetUpgradedSecurityWarningMessage(callingUser.Data));
            }

            mLog.WarnFormat("Credential validation for {0} returned: {1}",
                            callingUser.Data, tokenValidation);

            throw new CmInvalidPasswordException(callingUser.Data);
        }

        /// <summary>
        /// Skipped unless build matching is forced. A configured minimum of -1 falls back to the
        /// server's own build. For example, a minimum of -1, a server build of 7000 and a client
        /// build of 6990 throw "CLIENT_VERSION_DOESNT_MATCH@6990@7000".
        /// </summary>
        static void CheckClientVersionCompatibility(short clientBuildNumber, short serverBuildVersion)
        {
            if (!ServerConf.Get().ForceBuildNumberMatch())
                return;

            short serverBuildNumber = ServerConf.Get().GetMinimumAllowedClientBuildNumber();

            if (serverBuildNumber == -1)
                serverBuildNumber = serverBuildVersion;

            if (clientBuildNumber >= serverBuildNumber)
                return;

            throw new Exception(string.Format("{0}@{1}@{2}",
                "CLIENT_VERSION_DOESNT_MATCH",
                clientBuildNumber,
                serverBuildNumber));
        }

        /// <summary>
        /// The organization's status is checked only on a Cloud2 server.
        /// </summary>
        static void CheckCloudOrganizationIsEnabled(string organization)
        {
            if (ServerConf.Get().IsCloud2())
                OrganizationChecker.CheckOrganizationStatus(organization);
        }

        /// <summary>
        /// Unit-test runs and local-only edition servers skip the mode comparison. Otherwise
        /// missing credentials are rejected as an unknown user.
        /// </summary>
        static void CheckWorkingMode(
            Credentials creds,
            bool bIsLocalOnlyEditionServer)
        {
            if (ServerConf.UnitTesting)
                return;

            if (bIsLocalOnlyEditionServer)
                return;

            if (creds == null)
                throw new CmUserUnknownException(string.Empty);

            SEIDWorkingMode clientWPM = creds.Mode;
            SEIDWorkingMode serverWPM = ServerConf.Get().GetSEIDWorkingMode();

            if (IsCompatibleSEIDWorkingMode(clientWPM, serverWPM))
                return;

            throw new CmAuthenticationMismatchException(clientWPM, serverWPM);
        }

        /// <summary>
        /// Equal modes match, and LDAP and AD are accepted as interchangeable in either direction.
        /// For example, an AD client on an LDAP server passes.
        /// </summary>
        static bool IsCompatibleSEIDWorkingMode(
            SEIDWorkingMode clientMode,
            SEIDWorkingMode serverMode)
        {
            if (clientMode == serverMode)
                return true;

            if (clientMode == SEIDWorkingMode.LDAPWorkingMode &&
                (serverMode == SEIDWorkingMode.LDAPWorkingMode ||
                 serverMode == SEIDWorkingMode.ADWorkingMode))
                return true;

            if (clientMode == SEIDWorkingMode.ADWorkingMode &&
                (serverMode == SEIDWorkingMode.LDAPWorkingMode ||
                 serverMode == SEIDWorkingMode.ADWorkingMode))
                return true;

            // An SSO client is accepted on a server in another mode only when that server runs as
            // Cloud2.
            return clientMode == SEIDWorkingMode.SSOWorkingMode &&
                ServerConf.Get().IsCloud2();
        }

        static string GetUpgradedSecurityWarningMessage(string user)
        {
            return user +
                   ". We just upgraded LDAP security. " +
                   "Just enter your credentials again or restart the client";
        }
        #endregion

        #region Private

        /// <summary>
        /// Sorts protocol methods into the check groups that RunPlasticProto tests, in that order.
        /// </summary>
        static class PlasticProtoMethod
        {
            internal static bool NoChecks(PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
            {
                return method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetServerInstanceId;
            }

            internal static bool JustCheckCompatibility(PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
            {
                return
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetWorkingMode ||
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSeid ||
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetOidcSignInUrl ||

                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetSamlSignOnInfo;
            }

            internal static bool DontCheckAuth(
                PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
            {
                return
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ContactServer ||
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.LockItems ||
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.Unlock;
            }

            /// <summary>
            /// For these license and user-activation methods, validation is told to accept an
            /// inactive administrator.
            /// </summary>
            internal static bool AllowInactiveAdminstrator(
                PlasticPipe.PlasticProtocol.Messages.PlasticMethods method)
            {
                return
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetLiceseData ||

                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.ActivateUser ||
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.DeactivateUser ||

                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetActiveUsers ||
                    method == PlasticPipe.PlasticProtocol.Messages.PlasticMethods.GetInactiveUsers;
            }
        }

        static readonly ILog mLog = LogManager.GetLogger("Security");

        readonly bool mIsLocalOnlyEditionServer;

        readonly short mServerBuildNumber;

        #endregion
    }
}
