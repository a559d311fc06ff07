using Codice.CM.Common;
using Codice.CM.Interfaces;

namespace Codice.Client.BaseCommands.Download
{
    /// <summary>
    /// Builds the download queue of one server and repository pair, with the line-ending rules
    /// and the credentials of the calling thread.
    /// </summary>
    internal static class DownloadQueueBuilder
    {
        internal static DownloadQueue BuildDownloadQueue(
            string server,
            RepId repId,
            IItemHandler itemHandler,
            IDownloadActions downloadActions,
            bool bWriteSymlinks,
            bool bStopOnException,
            short downloadThreadsCount,
            IDataDecryptor decryptor,
            ExternalData.RequestExternalDataPath requestExternalDataPath)
        {
            StandardDataPacketDownloader packetDownloader =
                new StandardDataPacketDownloader(repId, itemHandler, decryptor);

            return new DownloadQueue(
                server,
                repId,
                packetDownloader,
                EolConversionFilter.Build(),
                downloadActions,
                bWriteSymlinks,
                bStopOnException,
                downloadThreadsCount,
                requestExternalDataPath);
        }
    }
}
