/*
 * Returns the access-token allowlist query. Outside Cloud2 it is one backed by server
 * configuration; otherwise the filesystem data layer supplies it.
 */
using Codice.CM.Common;
using Codice.CM.Server;

namespace Codice.CM.Data
{
    public static class AccessTokenAllowlistQueryFactory
    {
        public static IAccessTokenAllowListQuery Get()
        {
            ServerConf conf = ServerConf.Get();

            AccessTokensSettings settings = conf.GetAccessTokenSettings();
            // Missing settings count as disabled, so the caller gets a CmException.
            if (settings == null || !settings.Enabled)
                throw new CmException("ACCESS_TOKENS_NOT_ENABLED");

            if (!conf.IsCloud2())
                return new AccessTokenAllowListServerConfQuery();

            return Datalayer.Fs().GetAccessTokenAllowlistQuery();
        }
    }
}
