/*
 * Checks a user's password or token against the server's SEID working mode and, on success, marks
 * the PlasticMethodCall as authenticated for that user and organization. Each entry point first
 * rejects unsupported working modes and resolves the organization id. It then either ciphers a
 * plain password or validates a token before GetSeid asks the organization's user security for a
 * SEID. A token that has expired but names "Local Access Token" as its renewal provider is renewed
 * through GetSeid. Any exception inside the try blocks is logged, leaves the out value null and
 * returns false.
 */
using Codice.CM.Common;
using Codice.CM.Server;
using Codice.LogWrapper;
using Codice.Utils;
using PlasticPipe.Server;
using System;
using System.Runtime.Versioning;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public class AuthenticatePlasticUser : IAuthenticatePlasticUser
    {
        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        bool IAuthenticatePlasticUser.IsValidUserPassword(
            string organization,
            string user,
            string password,
            PlasticMethodCall methodCall,
            out SEID seid)
        {
            // The out value is cleared first so every early false return leaves it null.
            seid = null;

            SEIDWorkingMode seidWorkingMode =
                ServerConf.Get().GetSEIDWorkingMode();

            // The password path accepts UP mode as well as the token-based modes; any other mode
            // is rejected before any lookup.
            if (!IsTokenBasedAuthMode(seidWorkingMode) &&
                seidWorkingMode != SEIDWorkingMode.UPWorkingMode)
                return false;

            // This runs outside the try block, so an exception from the organization lookup
            // propagates to the caller instead of becoming false.
            uint orgId = Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), organization);

            try
            {
                // A value that is not an auth token is treated as a password: it is ciphered for
                // the current mode and exchanged for a SEID. Any exception from GetSeid falls to
                // the catch and returns false.
                if (!SecurityManager.SecurityFactory.IsAuthToken(password))
                {
                    string modePassword = GetEncryptedPassword(seidWorkingMode, password);

                    seid = GetSeid(organization, orgId, user, modePassword, methodCall);

                    FillAutenticationInfoOnMethodCall(organization, seid, methodCall);

                    return true;
                }

                // For a token, a SEID is built with the token in the password slot so that the
                // security factory can validate it.
                seid = new SEID(user, false, password);

                SecurityManager.Tokens.TokenValidationResult tokenValidationResult =
                    SecurityManager.SecurityFactory.ValidateUserToken(
                        seid, out SecurityManager.Tokens.JwtAuth.Token jwtToken);

                if (tokenValidationResult == SecurityManager.Tokens.TokenValidationResult.Expired)
                {
                    // Only an expired token renewed by "Local Access Token" gets a fresh SEID, and
                    // its result is then forced to Ok. Any other expired token fails the check
                    // below.
                    if (jwtToken?.RenewalProvider == "Local Access Token")
                    {
                        // the seid is refreshed and returned
                        seid = GetSeid(
                            organization,
                            orgId,
                            user,
                            password,
                            methodCall);

                        tokenValidationResult = SecurityManager.Tokens
                            .TokenValidationResult.Ok;
                    }
                }

                if (tokenValidationResult != SecurityManager.Tokens.TokenValidationResult.Ok)
                {
                    mLog.InfoFormat("Invalid token for user '{0}'. Token error: {1}",
                        user, tokenValidationResult);
                    seid = null;
                    return false;
                }

                // Login permission is checked only after the token is accepted; if this throws,
                // the catch returns false.
                SecurityManager.SecurityFactory.CheckUserCanLogin(orgId, seid, methodCall);

                FillAutenticationInfoOnMethodCall(organization, seid, methodCall);
                return true;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("Wrong user '{0}' validation. Error: {1}",
                    user, ex.Message);
                seid = null;
                return false;
            }
        }

        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        bool IAuthenticatePlasticUser.IsValidJwtAuth(
            string organization,
            string token,
            PlasticMethodCall methodCall,
            out SEID seid)
        {
            seid = null;

            SEIDWorkingMode seidWorkingMode =
                ServerConf.Get().GetSEIDWorkingMode();

            // Unlike the password path, UP mode is not accepted here, because only token modes
            // apply.
            if (!IsTokenBasedAuthMode(seidWorkingMode))
                return false;

            var orgId = Organizations.GetOrganizationIdFromName(
                Organizations.GetIfConfigured(),
                organization);

            try
            {
                // A value that is not an auth token returns false without any log entry.
                if (!SecurityManager.SecurityFactory.IsAuthToken(token))
                    return false;

                // Validates the token without a SEID and hands back the decoded token, whose
                // Subject is used as the user name.
                var tokenResult = SecurityManager.SecurityFactory
                    .TryValidateUserTokenNoSeid(token, out SecurityManager.Tokens.JwtAuth.Token jwtToken);

                if (tokenResult == SecurityManager.Tokens.TokenValidationResult.Expired
                    && jwtToken.RenewalProvider == "Local Access Token")
                {
                    // the seid is refreshed and returned
                    seid = GetSeid(
                        organization,
                        orgId,
                        jwtToken.Subject,
                        token,
                        methodCall);

                    tokenResult = SecurityManager.Tokens
                        .TokenValidationResult.Ok;
                }

                if (tokenResult != SecurityManager.Tokens.TokenValidationResult.Ok)
                {
                    mLog.InfoFormat("Invalid token for unknown user. Token error: {0}",
                        tokenResult);
                    seid = null;
                    return false;
                }

                // The SEID is still null only when no renewal took place; it is then built from
                // the token subject with the token as its password.
                if (seid == null)
                    seid = new SEID(jwtToken.Subject, false, token);

                SecurityManager.SecurityFactory.CheckUserCanLogin(orgId, seid, methodCall);

                FillAutenticationInfoOnMethodCall(organization, seid, methodCall);
                return true;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("Wrong unknown user validation. Error: {0}",
                    ex.Message);
                seid = null;
                return false;
            }
        }

        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        bool IAuthenticatePlasticUser.TryRefreshUserAndToken(
            string organization,
            string user,
            string token,
            PlasticMethodCall methodCall,
            out string newToken)
        {
            newToken = null;

            SEIDWorkingMode seidWorkingMode =
                ServerConf.Get().GetSEIDWorkingMode();

            if (!IsTokenBasedAuthMode(seidWorkingMode))
                return false;

            try
            {
                // A non-token value is rejected. Otherwise the token goes straight to GetSeid
                // without a separate validation step.
                if (!SecurityManager.SecurityFactory.IsAuthToken(token))
                    return false;

                uint orgId = Organizations.GetOrganizationIdFromName(
                    Organizations.GetIfConfigured(), organization);

                SEID seid = GetSeid(organization, orgId, user, token, methodCall);

                FillAutenticationInfoOnMethodCall(organization, seid, methodCall);

                // The refreshed token is read from the new SEID's Password field.
                newToken = seid.Password;
                return true;
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("Wrong token validation. Error: {0}", ex.Message);
                return false;
            }
        }

        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        bool IAuthenticatePlasticUser.TryRefreshJwtToken(
            string organization,
            string token,
            PlasticMethodCall methodCall,
            out string newToken)
        {
            newToken = null;

            // JWT refresh is available only when the server configuration reports IsCloud2.
            if (!ServerConf.Get().IsCloud2())
                return false;

            if (!IsTokenBasedAuthMode(ServerConf.Get().GetSEIDWorkingMode()))
                return false;

            try
            {
                if (!SecurityManager.SecurityFactory.IsAuthToken(token))
                    return false;

                var result = SecurityManager.SecurityFactory.TryValidateUserTokenNoSeid(token, out var jwtToken);

                switch (result)
                {
                    // Both Ok and Expired tokens are refreshed here, whatever their renewal
                    // provider; any other result is logged and returns false.
                    case SecurityManager.Tokens.TokenValidationResult.Ok:
                    case SecurityManager.Tokens.TokenValidationResult.Expired:
                        uint orgId = Organizations.GetOrganizationIdFromName(
                            Organizations.GetIfConfigured(), organization);
                        var seid = GetSeid(organization, orgId, jwtToken.Subject, token, methodCall);
                        FillAutenticationInfoOnMethodCall(organization, seid, methodCall);
                        newToken = seid.Password;
                        return true;
                    default:
                        mLog.InfoFormat("Invalid refresh token. Token error: {0}", result);
                        return false;
                }
            }
            catch (Exception ex)
            {
                mLog.InfoFormat("Wrong token validation. Error: {0}", ex.Message);
                return false;
            }
        }

        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        static SEID GetSeid(
            string organization,
            uint orgId,
            string user,
            string password,
            PlasticMethodCall methodCall)
        {
            // The user lookup runs for the organization under SEIDConsts.EVERYBODY_SEID, since the
            // caller has no authenticated SEID yet.
            return Queries.AuthenticatedCall.RunForOrganization(
                organization,
                SEIDConsts.EVERYBODY_SEID,
                methodCall,
                () => SecurityManager.SecurityFactory.GetUser(orgId)
                    .GetSeid(user, password, 0));
        }

        /// <summary>
        /// Returns true for the LDAP, AD, OIDC, SSO and Manual modes; UP mode and every other mode
        /// return false.
        /// </summary>
        static bool IsTokenBasedAuthMode(SEIDWorkingMode workingMode)
        {
            switch (workingMode)
            {
                case SEIDWorkingMode.LDAPWorkingMode:
                case SEIDWorkingMode.ADWorkingMode:
                case SEIDWorkingMode.OIDCWorkingMode:
                case SEIDWorkingMode.SSOWorkingMode:
                case SEIDWorkingMode.ManualWorkingMode:
                    return true;
                default:
                    return false;
            }
        }

        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        static string GetEncryptedPassword(
            SEIDWorkingMode workingMode,
            string password)
        {
            // A password carrying the "|SoC|" prefix is passed on with the prefix stripped and is
            // not ciphered again.
            if (password.StartsWith("|SoC|") &&
                password.Length >= "|SoC|".Length)
                return password.Substring("|SoC|".Length);

            // UP mode uses the one-way cipher, which honours the FIPS setting from the server
            // configuration; every other mode uses GetCipherPassword.
            if (workingMode == SEIDWorkingMode.UPWorkingMode)
                return GetUPModePassword(password);

            return GetLDAPModePassword(password);
        }

        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        static string GetUPModePassword(string password)
        {
            return CryptoServices.GetOneWayCipherPassword(
                password,
                ServerConf.Get().IsFIPSCompliant());
        }

        [UnsupportedOSPlatform("ios")]
        [UnsupportedOSPlatform("android")]
        static string GetLDAPModePassword(string password)
        {
            return CryptoServices.GetCipherPassword(password);
        }

        /// <summary>
        /// Marks the call as authenticated, then sets the user from the SEID and the organization,
        /// so later steps of the call can see who made it.
        /// </summary>
        static void FillAutenticationInfoOnMethodCall(
            string organization,
            SEID userSeid,
            PlasticMethodCall methodCall)
        {
            methodCall.SetAsAuthenticated();
            methodCall.SetCurrentUserFromSeid(userSeid);
            methodCall.SetOrganization(organization);
        }

        static readonly ILog mLog = LogManager.GetLogger("webui");
    }
}
