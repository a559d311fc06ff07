/*
 * Asserts that the configured server id is a valid cloud folder name, failing with a message that
 * quotes the value and describes valid values.
 */
using Codice.CM.Common;
using Codice.LogWrapper;

using DatalayerFs.Cloud;
using DatalayerFs.Cloud.Azure;

namespace DatalayerFs
{
    internal static partial class BuildCloudProviderCapabilities
    {
        static void CheckValidServerIdIfNeeded(
            bool useOrganizations,
            string serverId)
        {
            // With organizations enabled the server id goes unchecked.
            if (useOrganizations)
                return;

            CmAssert.AssertTrue(CloudFolderName.IsValidValue(serverId),
                string.Format("The 'serverid' value in the jet.conf file is not a valid one: '{0}'.\n", serverId) +
                CloudFolderName.GetValidValueMessage(serverId));
        }

        static readonly ILog mLog = LogManager.GetLogger("datalayerfs");
    }
}
