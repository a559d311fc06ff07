using System.Collections.Generic;
using System.Threading;

using Codice.CM.Common;
using Codice.CM.Data;
using Codice.CM.PlasticCacheServer;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// Downloads the requested revision segments of a repository from the cloud storage into the
    /// read cache.
    /// </summary>
    internal interface IDownloadFromCloud
    {
        Proxy.DownloadResult Download(
            uint orgId,
            RepId repId,
            List<DataObjIdPlusSegment> requests,
            string readCacheRepoPath,
            ProxyLeastRecentlyUsed readCachelru,
            CancellationToken cancellationToken);
    }
}
