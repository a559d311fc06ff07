/*
 * Chooses where an organization's metadata bundle is uploaded, based on the server's FsConf
 * settings.
 */
using System;
using Codice.CM.Server;

namespace DatalayerFs.OrganizationMoving
{
    public static class BuildUploadMetadataBundle
    {
        internal static IUploadMetadataBundle Build(
            uint orgId,
            FsConf fsConf,
            Throttle uploadThrottle)
        {
            // An Azure connection string takes precedence: when it is set, any Google settings are
            // ignored.
            if (!string.IsNullOrEmpty(fsConf.CloudConnectionString_Azure))
                return new UploadMetadataBundleToAzure(
                    fsConf.CloudConnectionString_Azure,
                    fsConf.ServerId,
                    orgId,
                    uploadThrottle);

            // Google needs both a private key file and a bucket. With only one of them set, the
            // method falls through to the exception.
            if (!string.IsNullOrEmpty(fsConf.CloudPrivateKeyFile_Google)
                && !string.IsNullOrEmpty(fsConf.CloudBucket_Google))
                return new UploadMetadataBundleToGoogle(
                    fsConf.CloudPrivateKeyFile_Google,
                    fsConf.CloudBucket_Google,
                    fsConf.ServerId,
                    orgId,
                    uploadThrottle,
                    fsConf.CloudBaseUri);

            throw new InvalidOperationException("Only Google and Azure are supported at the moment");
        }
    }
}
