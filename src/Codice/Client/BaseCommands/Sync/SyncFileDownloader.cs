/*
 * Serves two downloader roles through one object. Revision data paths come from a cached
 * downloader bound to one server and repository, and scratch file paths come from a temporary file
 * pool. RemoveDownloadedFiles clears both the downloader cache and the temporary files, so one
 * call cleans up everything this object handed out.
 */
using Codice.Client.BaseCommands.Sync.Pull.Data;
using Codice.Client.BaseCommands.Sync.Xlinks.Git;
using Codice.CM.Common;
using Codice.Foreign;

namespace Codice.Client.BaseCommands.Sync
{
    public class SyncFileDownloader : ForeignTreeBuilder.IFileDownloader, GitXlinkPusher.IDownloader
    {
        public SyncFileDownloader(string server, RepId repId)
        {
            mDownloader = new PlasticCachedDownloader(server, repId);
        }

        public string GetDiskFile(RevisionInfo revInfo)
        {
            return mDownloader.GetDataDiskPath(revInfo);
        }

        public string GetTmpDiskPath()
        {
            return mTmpFiles.GetTmpFile();
        }

        public void DownloadAll()
        {
            mDownloader.DownloadAll();
        }

        public void RemoveDownloadedFiles()
        {
            mDownloader.Clear();
            mTmpFiles.RemoveTmpFiles();
        }

        PlasticCachedDownloader mDownloader;

        /// <summary>
        /// Created together with the object, so every instance has its own pool of temporary files.
        /// </summary>
        TmpFiles mTmpFiles = new TmpFiles();
    }
}
