/*
 * Defines claim-name constants for a session id, the session expiration as UTC ticks, the token
 * duration in minutes and the token creation date.
 */
namespace SecurityManager.Tokens
{
    internal static class SamlTokenClaims
    {
        internal const string SESSION_ID = "sessionId";
        internal const string SESSION_EXPIRATION_TICKS = "sessionExpirationDateUtcTicks";
        internal const string TOKEN_DURATION_MINUTES = "tokenDurationInMinutes";
        internal const string TOKEN_CREATION_DATE = "tokenCreationDateUtc";
    }
}
