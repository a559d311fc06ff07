/*
 * Pairs an authentication scheme with its raw token string; both are set once by the constructor
 * and stay read-only after that.
 */
namespace WebAdmin.WebApi.Controllers.Authentication
{
    internal class AuthToken
    {
        internal enum AuthType
        {
            Bearer, ApiKey, EmailWithAuthTokenV4OrJwtAuth, Impersonation
        }

        internal readonly AuthType Type;
        internal readonly string Token;

        internal AuthToken(AuthType type, string token)
        {
            Type = type;
            Token = token;
        }
    }
}
