/*
 * Callbacks a download drives: hooks before and after file batches and before big-file segments,
 * progress and attribute updates, extra missing-file counts, and a cancel check.
 */
using Codice.CM.Common;
using System.Collections.Generic;

namespace Codice.Client.BaseCommands.Download
{
    public interface IDownloadActions
    {
        void BeforeFilesDownloaded(DownloadFileInfo[] data);
        void AfterFilesDownloaded(IList<DownloadFileInfo> data);

        void BeforeBigFileSegmentDownloaded(DownloadFileInfo info);

        void UpdateDownloadedProgress(int size);

        void AdjustFileAttributes(DownloadFileInfo info);

        void AddMissingFilesToDownload(int missingFilesToDownloadCount);

        bool IsCanceled();
    }
}
