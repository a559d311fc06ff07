using Codice.CM.Common;
using Codice.LogWrapper;

using DatalayerFs.Cloud;
using DatalayerFs.Cloud.Azure;

namespace DatalayerFs
{
    internal static class BuildCloudProviderCapabilities
    {
        /// <summary>
        /// With organizations on, no check is made. Otherwise the server id must be a valid cloud
        /// folder name, or the assertion fails and names the bad value.
        /// </summary>
        static void CheckValidServerIdIfNeeded(
            bool useOrganizations,
            string serverId)
        {
            if (useOrganizations)
                return;

            CmAssert.AssertTrue(
                CloudFolderName.IsValidValue(serverId),
                string.Format("The 'serverid' value in the jet.conf file is not a valid one: '{0}'.\n", serverId)
                + CloudFolderName.GetValidValueMessage(serverId));
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
