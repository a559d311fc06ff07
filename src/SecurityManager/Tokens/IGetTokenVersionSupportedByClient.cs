/*
 * Maps a client build number to the token version that client supports, and names the token
 * versions and token validation outcomes.
 */
#nullable enable

namespace SecurityManager.Tokens
{
    public interface IGetTokenVersionSupportedByClient
    {
        SupportedTokenVersion Get(short clientBuildNumber);
    }

    public enum SupportedTokenVersion
    {
        /// <summary>
        /// Explicit values fix each member's underlying number, so reordering members does not
        /// change them.
        /// </summary>
        V1 = 0,
        JwtV4Compatible = 1,
        Jwt = 2,
    }

    public enum TokenValidationResult
    {
        /// <summary>
        /// Ok is the first member, so default(TokenValidationResult) is Ok.
        /// </summary>
        Ok,
        WrongVersion,
        Expired,
        Invalid,
        UserDoesNotMatch,
        UnknownFormat
    }
}
