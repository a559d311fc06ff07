using System.Collections.Generic;

using Codice.CM.Data;

namespace DatalayerFs.Cloud
{
    /// <summary>
    /// What a cloud download brought: the bytes downloaded and the requests that had no data.
    /// </summary>
    internal class DownloadResult
    {
        internal long Size;
        internal List<DataObjIdPlusSegment> RequestsThatReturnedNoData = new List<DataObjIdPlusSegment>();
    }
}
