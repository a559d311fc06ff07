/*
 * Downloads revision data in bulk, gives each revision's data disk path, and can be cleared.
 */
using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Sync.Pull.Data
{
    public interface IPlasticCachedDownloader
    {
        string GetDataDiskPath(RevisionInfo revInfo);
        void DownloadAll();
        void Clear();
    }
}
