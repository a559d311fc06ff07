/*
 * Checks the claims of an already validated web JWT against the organization and resource a
 * request names. It extracts the user from the seid claim, or the user id and token GUID for
 * refresh tokens.
 */
using System;

using Microsoft.IdentityModel.JsonWebTokens;

using SecurityManager.Tokens;

namespace WebAdmin.WebApi.Controllers.Authentication
{
    public static class ValidateWebTokenClaims
    {
        internal static bool TryValidateAccessToken(
            string organization,
            JsonWebToken jwt,
            out string user)
        {
            user = string.Empty;

            if (!HasOrganizationClaim(jwt, organization))
                return false;

            user = JwtTokenValidator.GetClaimString(jwt, "seid");
            return true;
        }

        internal static bool TryValidateRefreshToken(
            string organization,
            JsonWebToken jwt,
            out Guid refreshTokenGuid,
            out int userId)
        {
            refreshTokenGuid = Guid.Empty;
            userId = 0;

            // A refresh token needs the organization claim, an integer id claim and a GUID token
            // id; when any check fails the out values end as 0 and Guid.Empty.
            if (!HasOrganizationClaim(jwt, organization))
                return false;

            if (!int.TryParse(
                    JwtTokenValidator.GetClaimString(jwt, "id"), out userId))
                return false;

            return Guid.TryParse(jwt.Id, out refreshTokenGuid);
        }

        internal static bool TryValidateDownloadToken(
            string organization,
            string repoName,
            string contentId,
            JsonWebToken jwt,
            out string user)
        {
            user = string.Empty;

            if (!HasOrganizationClaim(jwt, organization))
                return false;

            if (!HasClaimValue(jwt, "repoName", repoName))
                return false;

            if (!HasClaimValue(jwt, "revisionId", contentId))
                return false;

            // Unlike upload, a download token with no operation claim passes; only a present value
            // other than download is refused.
            if (JwtTokenValidator.TryGetClaimString(jwt, "operation", out string op)
                && op != "download")
                return false;

            user = JwtTokenValidator.GetClaimString(jwt, "seid");
            return true;
        }

        internal static bool TryValidateUploadToken(
            string organization,
            string repoName,
            string contentId,
            JsonWebToken jwt,
            out string user)
        {
            user = string.Empty;

            if (!HasOrganizationClaim(jwt, organization))
                return false;

            if (!HasClaimValue(jwt, "repoName", repoName))
                return false;

            if (!HasClaimValue(jwt, "revisionId", contentId))
                return false;

            // Upload requires the operation claim to equal "upload" exactly.
            if (!HasClaimValue(jwt, "operation", "upload"))
                return false;

            user = JwtTokenValidator.GetClaimString(jwt, "seid");
            return true;
        }

        static bool HasOrganizationClaim(JsonWebToken jwt, string organization)
        {
            // The organization comparison ignores case, so "Acme" and "ACME" match.
            return string.Equals(
                JwtTokenValidator.GetClaimString(jwt, "organization"),
                organization,
                StringComparison.OrdinalIgnoreCase);
        }

        static bool HasClaimValue(
            JsonWebToken jwt,
            string claimName,
            string expectedValue)
        {
            // Other claims use the == operator, an ordinal, case-sensitive comparison, so "Repo"
            // does not match "repo".
            return JwtTokenValidator
                .GetClaimString(jwt, claimName) == expectedValue;
        }
    }
}
