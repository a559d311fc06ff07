/*
 * Reports symlink support: always on for platforms other than Windows, and on Windows only when
 * the client config enables it.
 */
using Codice.Utils;

namespace Codice.Client.Common
{
    public static class SymlinkSupport
    {
        public static bool IsUnixOrEnabled()
        {
            if (!PlatformIdentifier.IsWindows())
                return true;

            return ClientConfig.Get().IsSymlinkSupportEnabledOnWindows();
        }
    }
}
