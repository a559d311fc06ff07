/*
 * Throws a CmException when CheckGitRemoteHost reports the Git URL as blocked, after logging a
 * warning with the reason; the allowed internal networks are read from server configuration and
 * parsed again on every call.
 */
using Codice.CM.Common;
using Codice.CM.Server.Net;
using Codice.LogWrapper;

namespace Codice.CM.Server.CloudWorkspace.Git
{
    internal static class CheckAllowedGitHost
    {
        internal static void ThrowIfBlocked(string url)
        {
            AllowedInternalNetworks allowed = AllowedInternalNetworks.Parse(
                ServerConf.Get().GetWorkbenchAllowedInternalGitNetworks());

            if (!CheckGitRemoteHost.IsBlocked(url, allowed, out string blockedReason))
                return;

            mLog.WarnFormat(
                "Refused the Git server '{0}': it resolves to an address this server is not allowed to reach. "
                + "If it is a trusted internal server, add its network to WorkbenchAllowedInternalGitNetworks",
                blockedReason);

            throw new CmException("GIT_SERVER_ADDRESS_NOT_ALLOWED", blockedReason);
        }

        static readonly ILog mLog = LogManager.GetLogger("CheckAllowedGitHost");
    }
}
