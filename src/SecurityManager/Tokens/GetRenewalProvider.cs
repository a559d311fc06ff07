/*
 * Maps a V4 token's renewal data to a provider: version-3 renewals mean "email", version-4
 * renewals give their stored provider, otherwise null.
 */
namespace SecurityManager.Tokens
{
    internal static class GetRenewalProvider
    {
        internal static string FromV4Token(string token, AuthTokenV4 authTokenV4)
        {
            if (authTokenV4.TryGetVersion3RenewToken(token, out string _))
                return "email";

            if (authTokenV4.TryGetVersion4RenewTokenAndProvider(
                    token, out string renewal, out string provider))
                return provider;

            return null;
        }
    }
}
