/*
 * Chooses the token version a client can accept from its build number, with JwtV4Compatible from
 * build 4272 upward.
 */
namespace SecurityManager.Tokens
{
    public sealed class GetTokenVersionSupportedByClient : IGetTokenVersionSupportedByClient
    {
        SupportedTokenVersion IGetTokenVersionSupportedByClient.Get(short clientBuildNumber)
        {
            // Inclusive bound: build 4272 gets JwtV4Compatible, while 4271 and negative numbers
            // fall back to V1.
            if (clientBuildNumber >= 4272)
            {
                return SupportedTokenVersion.JwtV4Compatible;
            }
            else
            {
                return SupportedTokenVersion.V1;
            }
        }
    }
}
