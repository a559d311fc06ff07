/*
 * Returns SHA-1 when the server configuration reports FIPS compliance and MD5 otherwise, reading
 * the setting on every call.
 */
using Codice.CM.Server;
using Codice.Utils;

namespace DatalayerFs.Upgrades
{
    internal static class GetHashAlgorithmForUpgrade
    {
        internal static HashAlgorithmType Get()
        {
            return ServerConf.Get().IsFIPSCompliant() ?
                HashAlgorithmType.Sha1 : HashAlgorithmType.Md5;
        }
    }
}
