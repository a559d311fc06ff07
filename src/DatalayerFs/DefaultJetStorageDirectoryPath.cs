/*
 * Builds the default jet storage directory by appending the "jet" folder name to the server's
 * storage folder.
 */
using System.IO;

using Codice.CM.Server;

namespace DatalayerFs
{
    public static class DefaultJetStorageDirectoryPath
    {
        public static string Get()
        {
            return Path.Combine(
                ServerPath.GetStorageFolder(),
                DEFAULT_JET_DIRECTORY);
        }

        const string DEFAULT_JET_DIRECTORY = "jet";
    }
}
