/*
 * Validates signed JWTs with the key that TokenBuilder.GetSecurityKey derives from the secret.
 * Every path reads the claims, requires the organization claim to match the request, fills the
 * method call's authentication info and returns a UserToken. Access and content tokens also have
 * their lifetime enforced, while refresh tokens are checked for signature only. Content tokens
 * must also match the repository, revision and operation. Any failure, including a parse error,
 * returns null after logging.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;

using Microsoft.IdentityModel.Tokens;

using Codice.LogWrapper;
using PlasticPipe.Server;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public class TokenValidator : ITokenValidator
    {
        UserToken ITokenValidator.ValidateAccessToken(
            string token,
            string orgName,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            try
            {
                // Passing true makes an expired or exp-less access token throw, and the catch
                // turns that into null.
                List<Claim> tokenClaims = GetTokenClaims(token, secretKey, true);
                string org = GetClaimValue(tokenClaims, "organization");

                // An organization mismatch returns null without logging.
                if (orgName != org)
                    return null;

                string userId = GetClaimValue(tokenClaims, "id");
                string seid = GetClaimValue(tokenClaims, "seid");

                // The seid claim string is used as the current user of the method call.
                FillAuthenticationInfoOnMethodCall(orgName, seid, methodCall);

                // int.Parse throws on a missing or non-numeric id claim, and the catch returns
                // null.
                return new UserToken(
                    org,
                    int.Parse(userId),
                    seid,
                    GetAccessExpiration(tokenClaims));
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Error validating access token: {0}", ex.Message);
                return null;
            }
        }

        UserToken ITokenValidator.ValidateRefreshToken(
            string token,
            string orgName,
            string secretKey,
            PlasticMethodCall methodCall,
            out Guid tokenGuid)
        {
            tokenGuid = Guid.Empty;

            try
            {
                // Lifetime is not checked here, so an expired refresh token still passes as long
                // as its signature holds.
                List<Claim> tokenClaims = GetTokenClaims(token, secretKey, false);
                string org = GetClaimValue(tokenClaims, "organization");

                if (orgName != org)
                    return null;

                // The jti claim must parse as a Guid. If it does not, the exception leaves
                // tokenGuid as Guid.Empty and null is returned.
                tokenGuid = new Guid(GetClaimValue(tokenClaims, "jti"));

                string userId = GetClaimValue(tokenClaims, "id");
                string seid = GetClaimValue(tokenClaims, "seid");

                FillAuthenticationInfoOnMethodCall(orgName, seid, methodCall);

                return new UserToken(
                    orgName,
                    int.Parse(userId),
                    seid,
                    GetAccessExpiration(tokenClaims));
            }
            catch (Exception ex)
            {
                // Refresh failures are logged as errors with the stack trace at debug level, while
                // the other token kinds log only at debug.
                mLog.ErrorFormat("Error validating refresh token: {0}", ex.Message);
                mLog.DebugFormat("Stacktrace: {0}", ex.StackTrace);
                return null;
            }
        }

        UserToken ITokenValidator.ValidateDownloadToken(
            string token,
            string orgName,
            string repoName,
            string contentId,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            return ValidateContentToken(
                token,
                orgName,
                repoName,
                contentId,
                ContentOperationType.Download,
                secretKey,
                methodCall);
        }

        UserToken ITokenValidator.ValidateUploadToken(
            string token,
            string orgName,
            string repoName,
            string contentId,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            return ValidateContentToken(
                token,
                orgName,
                repoName,
                contentId,
                ContentOperationType.Upload,
                secretKey,
                methodCall);
        }

        static UserToken ValidateContentToken(
            string token,
            string orgName,
            string repoName,
            string contentId,
            ContentOperationType operationType,
            string secretKey,
            PlasticMethodCall methodCall)
        {
            try
            {
                List<Claim> tokenClaims = GetTokenClaims(token, secretKey, true);
                string org = GetClaimValue(tokenClaims, "organization");
                string repository = GetClaimValue(tokenClaims, "repoName");
                string revId = GetClaimValue(tokenClaims, "revisionId");
                string operationTypeClaim = GetClaimValue(tokenClaims, "operation");

                // The operation claim is checked before the identity fields, so an upload token
                // cannot be used for a download, and the other way round.
                if (!ValidateContentOperationType(operationType, operationTypeClaim))
                    return null;

                // Repository, revision and organization must all equal the requested values by
                // exact, case-sensitive string comparison.
                if (repository != repoName || revId != contentId || orgName != org)
                    return null;

                string userId = GetClaimValue(tokenClaims, "id");
                string seid = GetClaimValue(tokenClaims, "seid");

                FillAuthenticationInfoOnMethodCall(orgName, seid, methodCall);

                return new UserToken(
                    org,
                    int.Parse(userId),
                    seid,
                    GetAccessExpiration(tokenClaims));
            }
            catch (Exception ex)
            {
                mLog.DebugFormat("Error validating {0} token: {1}",
                    operationType, ex.Message);
                return null;
            }
        }

        static List<Claim> GetTokenClaims(string token, string settings, bool bValidateExpiration)
        {
            TokenValidationParameters validationParameters =
                BuildValidationParameters(settings, bValidateExpiration);

            // ValidateToken throws on a bad signature or, when enabled, a lifetime failure; the
            // parsed token object is discarded and only the claims are kept.
            ClaimsPrincipal principal = new JwtSecurityTokenHandler()
                .ValidateToken(token, validationParameters, out _);

            return new List<Claim>(principal.Claims);
        }

        static TimeSpan? GetAccessExpiration(List<Claim> tokenClaims)
        {
            // exp holds Unix seconds. Example: an exp 10 minutes ahead yields about 10 minutes; 30
            // seconds ahead, or already past, yields the 1-minute floor.
            string expirationString = GetClaimValue(tokenClaims, "exp");

            if (expirationString == null)
                return null;

            if (!long.TryParse(expirationString, out long tokenValue))
                return null;

            TimeSpan expirationDifFromNow =
                DateTimeOffset.FromUnixTimeSeconds(tokenValue).UtcDateTime - DateTime.UtcNow;

            if (expirationDifFromNow.TotalMinutes > 1)
                return expirationDifFromNow;

            return TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Returns the first claim of the given type, or null when none exists.
        /// </summary>
        static string GetClaimValue(IEnumerable<Claim> claims, string claimType)
        {
            foreach (Claim claim in claims)
            {
                if (claim.Type == claimType)
                    return claim.Value;
            }

            return null;
        }

        static TokenValidationParameters BuildValidationParameters(
            string settings,
            bool bValidateExpiration)
        {
            TokenValidationParameters validationParameters =
                new TokenValidationParameters();

            validationParameters.IssuerSigningKey =
                TokenBuilder.GetSecurityKey(settings);
            // Only the signature and, optionally, the lifetime are checked; audience and issuer
            // are ignored.
            validationParameters.RequireSignedTokens = true;
            validationParameters.RequireExpirationTime = bValidateExpiration;
            validationParameters.ValidateLifetime = bValidateExpiration;
            validationParameters.ValidateAudience = false;
            validationParameters.ValidateIssuer = false;
            // A zero clock skew makes a token expire exactly at its exp, without the library's
            // default five-minute tolerance.
            validationParameters.ClockSkew = new TimeSpan(0);

            return validationParameters;
        }

        static void FillAuthenticationInfoOnMethodCall(
            string organization,
            string user,
            PlasticMethodCall methodCall)
        {
            // A null method call is allowed, and then only the UserToken is produced.
            if (methodCall == null)
                return;

            methodCall.SetAsAuthenticated();
            methodCall.SetCurrentUser(user);
            methodCall.SetOrganization(organization);
        }

        enum ContentOperationType { Download, Upload }

        static bool ValidateContentOperationType(
            ContentOperationType operationType,
            string operationTypeClaim)
        {
            // An upload needs the exact claim "upload". A download accepts either no operation
            // claim or "download".
            if (operationType == ContentOperationType.Upload)
                return operationTypeClaim == "upload";

            // can be empty
            if (operationTypeClaim == null)
                return true;

            return operationTypeClaim == "download";
        }

        static readonly ILog mLog = LogManager.GetLogger("TokenValidator");
    }
}
