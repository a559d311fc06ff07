/*
 * Builds a repository's cache folder as baseDataPath/server/repId, writing ':' as '-' and '@' as
 * '#' in the server folder name, so 'host:8087' becomes 'host-8087'.
 */
using System;
using System.IO;

using Codice.CM.Common;

namespace Codice.CM.PlasticCacheServer
{
    public static class CacheRepositoryPath
    {
        public static string Get(
            string server,
            RepId repId,
            string baseDataPath)
        {
            server = server.Replace(':', '-');
            server = server.Replace('@', '#');

            return Path.Combine(Path.Combine(baseDataPath, server), repId.ToString());
        }
    }
}
