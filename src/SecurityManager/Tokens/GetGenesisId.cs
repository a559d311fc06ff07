using Microsoft.IdentityModel.JsonWebTokens;

namespace SecurityManager.Tokens
{
    /*
     * With the new (2020-08-30) plastic access tokens from Unity, each indentity (genesis id) is represented
     * with a single token, no matter what username is provided. When Plastic wants to use it (to create a Plastic
     * session user) it must register a user for each user someone wants to use - this can be typed or chosen from
     * the known users registered - so for the same genesis id different users can be created (to use the non email
     * eco system so several users can be used with the same email) and if the token expires, it can be refreshed
     * directly with the same token: keep it simple!
     *
     * We can do this with no problem to keep compatibility with old tokens (both ways: the client still uses the
     * username to identify itself and will only work for that user, and servers with no genesisId also works), but
     * when this is added, each Unity Access Token must include the genesis id of the authenticated identity, and
     * both client and also server (this is the same plasticd code) are committed to use the new method.
     */

    internal static class GetGenesisId
    {
        /// <summary>
        /// Falls back to the subject when the token has no genesisId claim, which keeps older
        /// tokens usable; this can still return null or empty when neither is present.
        /// </summary>
        internal static string FromUnityToken(JsonWebToken jwt)
        {
            return JwtTokenValidator.TryGetClaimString(jwt, GENESIS_ID_CLAIM, out string result)
                ? result
                : jwt.Subject;
        }

        /// <summary>
        /// Each genesis id maps to a single token regardless of the username supplied, so one
        /// identity can back several local users.
        /// </summary>
        const string GENESIS_ID_CLAIM = "genesisId";
    }
}
