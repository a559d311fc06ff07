/*
 * Resolves server folders: the application folder; the storage folder, which is the application
 * folder on Windows and a fixed Unix data path elsewhere; and the config folder, which moves into
 * the shared storage when the server is multi-instance.
 */
using Codice.CM.Server.Configuration;
using Codice.Utils;

namespace Codice.CM.Server
{
    public static class ServerPath
    {
        public static string Get()
        {
            return ApplicationLocation.GetAppPath();
        }

        // see http://www.pathname.com/fhs/2.3/fhs-2.3.html
        public static string GetStorageFolder()
        {
            if (PlatformIdentifier.IsWindows())
                return Get();

            return BASE_UNIX_DATA_PATH;
        }

        public static string GetConfigFolder()
        {
            ServerConf serverConf = ServerConf.Get();
            if (!serverConf.IsMultiInstanceServer())
                return Get();

            // ShareFolder.Get throws if the shared storage was not built or set beforehand.
            return ShareFolder.Get().GetConfigFolder();
        }

        const string BASE_UNIX_DATA_PATH = "/var/lib/plasticscm";
    }
}
