/*
 * Defines short claim-name constants for renewal data, its encrypted form, the renewal provider
 * and an access token.
 */
namespace SecurityManager.Tokens
{
    internal static class PlasticTokenClaims
    {
        internal const string RENEWAL = "rnw";
        internal const string ENCRYPTED_RENEWAL = "rnwe";
        internal const string RENEWAL_PROVIDER = "prv";
        internal const string PROVIDER_ACCESS_TOKEN = "atk";
    }
}
