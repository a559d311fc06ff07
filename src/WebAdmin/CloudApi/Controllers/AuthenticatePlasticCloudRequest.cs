/*
 * Authenticates cloud API calls against a shared secret read from the server configuration, then
 * marks the PlasticMethodCall with the organization. The two context methods accept a
 * PlasticSCM-Cloud-Key header and mark the call as internal. The API-token method accepts HTTP
 * Basic credentials whose password part must equal the secret, and sets the user named in those
 * credentials. Every path re-reads the primary and secondary tokens and denies access when no
 * primary token is configured. The method call is modified only after the secret matches.
 */
using System;
using System.Text;

using Microsoft.AspNetCore.Http;

using Codice.CM.Common;
using Codice.CM.Server;
using Codice.CM.Server.CloudProvider;
using PlasticPipe.Server;
using Codice.LogWrapper;
using WebAdmin.CloudApi.Models;


namespace WebAdmin.CloudApi.Controllers
{
    // Verifies that the incoming HTTP request came from a trusted cloud server
    // by checking the Shared Secret header.
    internal class AuthenticatePlasticCloudRequest : IAuthenticatePlasticCloudRequest
    {
        /// <summary>
        /// Explicit interface implementation, reachable only through
        /// IAuthenticatePlasticCloudRequest; a missing or wrong key returns false and leaves
        /// methodCall untouched.
        /// </summary>
        bool IAuthenticatePlasticCloudRequest.FromContextForOrganization(
            HttpContext httpContext, string orgName, PlasticMethodCall methodCall)
        {
            if (!ContainsValidPlasticScmCloudKey(httpContext))
            {
                return false;
            }

            methodCall.SetOrganization(orgName);
            methodCall.SetAsInternalCall();
            return true;
        }

        bool IAuthenticatePlasticCloudRequest.FromContextForOrganizationId(
            HttpContext httpContext, uint orgId, PlasticMethodCall methodCall)
        {
            if (!ContainsValidPlasticScmCloudKey(httpContext))
            {
                return false;
            }

            // Organization id 0 maps to an empty name; any other id becomes a synthetic name
            // passed with the number, for example 42 gives "org_42".
            methodCall.SetOrganization(
                orgId == 0 ? String.Empty : $"org_{orgId}",
                orgId);

            methodCall.SetAsInternalCall();
            return true;
        }

        ApiTokenCredentials IAuthenticatePlasticCloudRequest.FromApiTokenRequest(
            HttpRequest request, string orgName, PlasticMethodCall methodCall)
        {
            // Checked before the header is parsed, so with no primary token configured every
            // request is rejected whatever it carries.
            CloudSecurityInfo securityInfo = ParseConfiguredSecurityInfo();
            if (String.IsNullOrEmpty(securityInfo.Token))
            {
                mLog.Warn("Cloud 2 token isn't defined in server.conf SecurityConfig. Denying access.");
                return ApiTokenCredentials.BuildInvalid();
            }

            string authLine = GetBasicAuthorizationHeader(request);
            if (String.IsNullOrEmpty(authLine))
            {
                return ApiTokenCredentials.BuildInvalid();
            }

            // The text after "Basic " is Base64 of UTF-8 "user:token"; malformed Base64 makes
            // Convert.FromBase64String throw FormatException, which is not caught here.
            string credentialsDecoded = Encoding.UTF8.GetString(
                Convert.FromBase64String(authLine));

            // Only the first colon splits the pair, so the token may itself contain colons:
            // "alice:ab:cd" gives user "alice" and token "ab:cd".
            int separatorIndex = credentialsDecoded.IndexOf(':');
            if (separatorIndex == -1)
            {
                return ApiTokenCredentials.BuildInvalid();
            }

            string user = credentialsDecoded.Remove(separatorIndex);
            // A user name sent wrapped in double quotes is stored without them, so "alice" in
            // quotes becomes alice.
            if (user.StartsWith('"') && user.EndsWith('"'))
            {
                user = user.Substring(1, user.Length - 2);
            }

            string candidateToken = credentialsDecoded.Substring(separatorIndex + 1);
            if (!MatchesConfiguredToken(securityInfo, candidateToken))
            {
                return ApiTokenCredentials.BuildInvalid();
            }

            // The user name comes straight from the credentials; only the token part is checked
            // against the configuration.
            methodCall.SetCurrentUser(user);
            methodCall.SetOrganization(orgName);

            return ApiTokenCredentials.BuildValid(new SEID(user, false));
        }

        // Returns true when the incoming request carries a PlasticSCM-Cloud-Key header that matches
        // the shared secret configured in the agent's server.conf SecurityConfig.
        static bool ContainsValidPlasticScmCloudKey(HttpContext httpContext)
        {
            CloudSecurityInfo securityInfo = ParseConfiguredSecurityInfo();
            if (String.IsNullOrEmpty(securityInfo.Token))
            {
                mLog.Warn("Cloud 2 token isn't defined in server.conf SecurityConfig. Denying access.");
                return false;
            }

            if (!httpContext.Request.Headers.TryGetValue(
                    PLASTICSCM_COM_SHARED_KEY, out Microsoft.Extensions.Primitives.StringValues sharedKeys))
            {
                return false;
            }

            // Exactly one header value is required; a repeated PlasticSCM-Cloud-Key header is
            // rejected even if one copy is correct.
            if (sharedKeys.Count != 1)
            {
                return false;
            }

            return MatchesConfiguredToken(securityInfo, sharedKeys[0]);
        }

        /// <summary>
        /// Reads both security configs from ServerConf.Get() on every call, so each request is
        /// checked against whatever that returns at that moment.
        /// </summary>
        static CloudSecurityInfo ParseConfiguredSecurityInfo()
        {
            ServerConf conf = ServerConf.Get();
            return CloudSecurityInfo.Parse(
                conf.GetSecurityConfig(),
                conf.GetCloudSecondarySecurityConfig());
        }

        // Returns true if the candidate matches either the primary token or, when present,
        // the secondary token. A match against the secondary token is logged at INFO.
        static bool MatchesConfiguredToken(CloudSecurityInfo securityInfo, string candidate)
        {
            if (candidate == securityInfo.Token)
            {
                return true;
            }

            // Without this check an empty candidate, such as the token in "alice:", would match an
            // unset secondary token.
            if (String.IsNullOrEmpty(securityInfo.SecondaryToken))
            {
                return false;
            }

            if (candidate != securityInfo.SecondaryToken)
            {
                return false;
            }

            mLog.Info("Request authenticated with the secondary shared secret.");
            return true;
        }

        static string GetBasicAuthorizationHeader(HttpRequest request)
        {
            // A missing header yields null; the prefix match is case-sensitive, so "basic xyz" is
            // rejected, and the value returned excludes the "Basic " prefix.
            string authLine = (string)request.Headers[AUTHORIZATION];
            if (authLine == null)
            {
                return null;
            }

            if (!authLine.StartsWith(BASIC))
            {
                return null;
            }

            return authLine.Substring(BASIC.Length);
        }

        static readonly ILog mLog = LogManager.GetLogger("PlasticScmDotComRequest");

        const string PLASTICSCM_COM_SHARED_KEY = "PlasticSCM-Cloud-Key";
        const string AUTHORIZATION = "Authorization";
        const string BASIC = "Basic ";
    }
}
