/*
 * Decides whether a SEID really is the system user. It must equal the system SEID, and its
 * password must validate as a JWT through the factory's validator. The token must be of Plastic
 * type, and its subject must equal the system SEID name, ignoring case.
 */
using Codice.CM.Common;
using SecurityManager.Tokens;

namespace SecurityManager
{
    internal static class SystemUser
    {
        internal static bool IsUserValidSystem(SEID user)
        {
            // Each check below returns false on the first mismatch, including when no validator is
            // registered.
            if (!SEIDConsts.SYSTEM_SEID.Equals(user))
                return false;

            JwtTokenValidator jwtTokenValidator = SecurityFactory.GetJwtTokenValidator();
            if (jwtTokenValidator == null)
                return false;

            if (jwtTokenValidator.Validate(user.Password, out var jwtToken) != TokenValidationResult.Ok)
                return false;

            if (jwtToken == null)
                return false;

            if (JwtTokenValidator.GetTokenType(jwtToken) != JwtTokenValidator.TokenType.Plastic)
                return false;

            return string.Equals(jwtToken.Subject, SEIDConsts.SYSTEM_SEID.Data,
                System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
