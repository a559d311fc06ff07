/*
 * Download contract: exposes the downloaded files, toggles stopping on exceptions, queues missing
 * files with or without available data, and downloads raw files, big-file segments or batches of
 * small files.
 */
using System.Collections.Generic;

using Codice.CM.Common;

namespace Codice.Client.BaseCommands.Download
{
    public interface IDownloader
    {
        DownloadedFiles DownloadedFiles { get; }
        bool IsStopOnExceptionEnabled { get; }

        void EnableStopOnException();
        void DisableStopOnException();

        void AddMissingFilesWithoutAvailableData(
            List<DownloadFileInfo> missingFilesWithoutAvailableData);

        void AddMissingFilesToDownload(
            List<DownloadMissingFilesDataSource> missingFilesSources);

        void DownloadRawFile(DownloadSegmentInfo segment);

        void DownloadBigFileSegment(DownloadSegmentInfo segment);

        void DownloadToSmallFiles(DownloadFileInfo[] smallFiles);
    }
}
